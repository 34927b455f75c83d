using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace ViewSync
{
    /// <summary>
    /// The Live 2D Sections toggle. Turning on only queues the phased start; the Idling worker
    /// creates and opens the sections, applies the overrides, raises the sync event and returns to
    /// the plan.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class ViewSyncManualSync2DSections : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            if (LiveSectionModes.RequirePro("License_RequiresPro_2D", "Live 2D Sections require a Pro license."))
            {
                UIDocument uidoc = commandData.Application.ActiveUIDocument;
                ViewSyncSettingsStorage settings = LiveSectionModes.LoadSettings(uidoc.Document);
                if (ViewSync.Live2DSection)
                {
                    LiveSectionModes.Stop2D(settings);
                    LiveSectionModes.SaveSettings(settings, uidoc.Document);
                }
                else if (LiveSectionModes.Start2D(uidoc, settings))
                {
                    LiveSectionModes.SaveSettings(settings, uidoc.Document);
                }
            }

            ViewSync.RefreshLiveSectionButtonStates();
            return Result.Succeeded;
        }
    }
}
