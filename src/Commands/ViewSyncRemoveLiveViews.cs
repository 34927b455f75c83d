using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace ViewSync
{
    /// <summary>
    /// Deletes all of the current user's working live 2D/3D views and the cut-line indicators, and
    /// turns both live modes off.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class ViewSyncRemoveLiveViews : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            Document doc = commandData.Application.ActiveUIDocument.Document;
            using (Transaction t = new Transaction(doc, "ViewSync: Remove Live Views"))
            {
                // If the transaction cannot start, the views stay, but both modes are still turned
                // off below.
                if (t.Start() == TransactionStatus.Started)
                {
                    LiveSectionViewService.DeleteAllCurrentUserLiveViews(doc, true, true);
                    LiveSectionViewService.DeleteAllSectionCutLines(doc);
                    // If a delete throws, disposing the uncommitted transaction rolls the
                    // deletions back.
                    t.Commit();
                }
                else
                {
                    ViewSyncLog.Info("[ViewSync][Commands] Remove live views: could not start transaction.");
                }
            }

            // Stop2D also calls ResetPendingLive2DStartup.
            ViewSyncSettingsStorage settings = LiveSectionModes.LoadSettings(doc);
            // Both stops run even when nothing was deleted.
            LiveSectionModes.Stop2D(settings);
            LiveSectionModes.Stop3D(settings);
            ViewSyncWorker.ResetSyncState();
            LiveSectionModes.SaveSettings(settings, doc);

            ViewSync.RefreshLiveSectionButtonStates();
            return Result.Succeeded;
        }
    }
}
