using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System.Collections.Generic;

namespace ViewSync.Utilities
{
    public static class ViewUtils
    {
        /// <summary>
        /// Returns the open UI view whose id matches the active view id, or null when none of them
        /// does.
        /// </summary>
        public static UIView GetActiveUIView(this ElementId activeViewId, IList<UIView> views)
        {
            foreach (var view in views)
            {
                if (view.ViewId == activeViewId)
                {
                    return view;
                }
            }
            return null;
        }

        //Returns true if the view is on the sheet, false if the view is not on the sheet.
        public static bool ViewIsOnSheet(this View view)
        {
            // A view not placed on any sheet reports "---" for this parameter, so only that value
            // and a missing parameter count as off the sheet.
            Parameter paramOnSheetNumber = view.get_Parameter(BuiltInParameter.VIEWPORT_SHEET_NUMBER);
            if (paramOnSheetNumber != null && paramOnSheetNumber.AsString() != "---")
            {
                return true; //View is on the sheet
            }
            return false; //View is NOT on the sheet
        }

        /// <summary>
        /// Only area, floor, ceiling and engineering plans count as handled plan types; every other
        /// view type returns false.
        /// </summary>
        public static bool IsHandledPlanType(this View activeDBView)
        {
            return activeDBView.ViewType == ViewType.AreaPlan || activeDBView.ViewType == ViewType.FloorPlan || activeDBView.ViewType == ViewType.CeilingPlan || activeDBView.ViewType == ViewType.EngineeringPlan;
        }
    }
}
