using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace ViewSync
{
    /// <summary>
    /// Flips the live 3D zoom lock. Works under the rule RefreshLiveSectionButtonStates uses to
    /// enable the button: live 3D on and a tier that allows live sections.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class ViewSyncToggleLiveSections3DLock : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            if (Licensing.ViewSyncLicenseService.IsPro && ViewSync.Live3DSectionBox)
            {
                ViewSync.Live3DZoomLock = !ViewSync.Live3DZoomLock;
                Document doc = commandData.Application.ActiveUIDocument.Document;
                ViewSyncSettingsStorage settings = LiveSectionModes.LoadSettings(doc);
                settings.Live3DZoomLock = ViewSync.Live3DZoomLock;
                LiveSectionModes.SaveSettings(settings, doc);
            }

            ViewSync.RefreshLiveSectionButtonStates();
            return Result.Succeeded;
        }
    }
}
