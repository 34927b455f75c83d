using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace ViewSync
{
    /// <summary>
    /// Flips the live 2D zoom lock. Works under the rule RefreshLiveSectionButtonStates uses to
    /// enable the button: live 2D on and a tier that allows live sections.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class ViewSyncToggleLiveSections2DLock : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            if (Licensing.ViewSyncLicenseService.IsPro && ViewSync.Live2DSection)
            {
                ViewSync.Live2DZoomLock = !ViewSync.Live2DZoomLock;
                Document doc = commandData.Application.ActiveUIDocument.Document;
                ViewSyncSettingsStorage settings = LiveSectionModes.LoadSettings(doc);
                settings.Live2DZoomLock = ViewSync.Live2DZoomLock;
                LiveSectionModes.SaveSettings(settings, doc);
            }

            ViewSync.RefreshLiveSectionButtonStates();
            return Result.Succeeded;
        }
    }
}
