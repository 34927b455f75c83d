using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System.Collections.Generic;
using System.Linq;
using ViewSync.ViewGeometry;

namespace ViewSync.ViewGeometry
{
    /// <summary>
    /// Builds an AvailableView for every open UI view of the active document at the moment of
    /// construction.
    /// </summary>
    internal class ViewCollector
    {
        //For keeping track of the last Lead View
        internal static ElementId LastLeadViewId;

        public readonly List<AvailableView> AvailableViews = new List<AvailableView>();

        public ViewCollector(UIApplication uiApp)
        {
            //gets all open UI views.
            var uiViews = uiApp.ActiveUIDocument.GetOpenUIViews();

            foreach (var uiView in uiViews)
            {
                AvailableViews.Add(new AvailableView(uiView, uiApp));
            }
        }

        public void SynchroniseElevationViews(CameraViewChange viewChange)
        {
            //for checking if the lead view is compatible with syncing.
            var lead = GetLeadView();

            // Zoom is copied only while the lead view is itself an elevation; GetLeadView
            // returning null on a lead switch also skips one round.
            if (lead != null && (lead.Type == ViewSync_ViewType.NS || lead.Type == ViewSync_ViewType.EW))
            {
                foreach (var view in AvailableViews)
                {
                    view.ApplyViewSynchronisation(viewChange);
                }
            }
        }

        /// <summary>
        /// Returns the leading view in Revit.
        /// Checks whether there is a new leading view relative to the last iteration of the event handler.
        /// If yes, remembers it and returns null.
        /// </summary>
        public AvailableView GetLeadView()
        {
            AvailableView lead = null;
            try
            {
                // First throws when no view is the lead, and the empty catch turns that into a
                // null lead.
                lead = AvailableViews.Where(e => e.IsLeadView).First();
            }
            catch
            {
            }

            // The first call after the active view changes only records the new id and returns
            // null, so callers skip that round instead of applying a change measured against the
            // old view.
            if (lead != null && lead.View.Id != LastLeadViewId)
            {
                //but if there is one, update all the needed values and return null.
                //this will break the event handler
                LastLeadViewId = lead.View.Id;
                
                return null;
            }
            return lead;
        }
    }
}
