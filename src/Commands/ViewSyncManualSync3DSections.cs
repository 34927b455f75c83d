using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace ViewSync
{
    /// <summary>
    /// The Live 3D Section toggle.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class ViewSyncManualSync3DSections : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            // Without Pro nothing is started, stopped or saved, but the buttons are still
            // refreshed.
            if (LiveSectionModes.RequirePro("License_RequiresPro_3D", "Live 3D Sections require a Pro license."))
            {
                UIDocument uidoc = commandData.Application.ActiveUIDocument;
                ViewSyncSettingsStorage settings = LiveSectionModes.LoadSettings(uidoc.Document);
                // The running state decides the toggle's direction, not the stored setting.
                if (ViewSync.Live3DSectionBox)
                {
                    LiveSectionModes.Stop3D(settings);
                    LiveSectionModes.SaveSettings(settings, uidoc.Document);
                }
                else if (LiveSectionModes.Start3D(uidoc, settings))
                {
                    // Reached only when Start3D succeeded; a failed start saves nothing.
                    LiveSectionModes.SaveSettings(settings, uidoc.Document);
                }
            }

            ViewSync.RefreshLiveSectionButtonStates();
            return Result.Succeeded;
        }
    }
}
