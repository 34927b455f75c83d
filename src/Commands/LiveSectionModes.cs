using System;

using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace ViewSync
{
    /// <summary>
    /// Starts and stops the live 2D and live 3D modes. Shared by the Live 2D and Live 3D toggles and
    /// by the OK of the Live Sections Settings dialog. Each start or stop also sets the matching
    /// flag on the given settings; the caller keeps them for the active document.
    /// </summary>
    internal static class LiveSectionModes
    {
        /// <summary>
        /// Settings are kept under the user's local application data folder, keyed by the document's
        /// path.
        /// </summary>
        internal static ViewSyncSettingsStorage LoadSettings(Document doc)
        {
            var settings = new ViewSyncSettingsStorage();
            settings.LoadAppSettings(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), doc.PathName);
            return settings;
        }

        internal static void SaveSettings(ViewSyncSettingsStorage settings, Document doc)
        {
            settings.SaveAppSettings(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), true, doc.PathName);
        }

        /// <summary>
        /// Live sections need Pro or an active trial. Otherwise the message for the resource key is
        /// shown and false returned.
        /// </summary>
        internal static bool RequirePro(string resourceKey, string fallbackText)
        {
            if (Licensing.ViewSyncLicenseService.IsPro)
            {
                return true;
            }

            TaskDialog.Show("ViewSync", ViewSync.GetLocalizedText(resourceKey, fallbackText));
            return false;
        }

        /// <summary>
        /// Queues the phased live 2D start that the Idling worker runs (TryRunPendingLive2DStartup).
        /// Returns false, having changed nothing, when the active view is not a floor or
        /// engineering plan.
        /// </summary>
        internal static bool Start2D(UIDocument uidoc, ViewSyncSettingsStorage settings)
        {
            ViewPlan plan = GetActivePlan(uidoc);
            if (plan == null)
            {
                return false;
            }

            Document doc = uidoc.Document;
            ViewSync.ResetPendingLive2DStartup();

            // Heights as ViewSyncEventHandler.Execute reads them: the cut plane on top, the bottom
            // clip plane below, each its level's elevation plus the plane's offset. A plane whose
            // level does not resolve keeps the default the reset above set.
            PlanViewRange range = plan.GetViewRange();
            Level topLevel = doc.GetElement(range.GetLevelId(PlanViewPlane.CutPlane)) as Level;
            Level bottomLevel = doc.GetElement(range.GetLevelId(PlanViewPlane.BottomClipPlane)) as Level;
            if (topLevel != null)
            {
                ViewSync.PendingLive2DPlanTopZ = topLevel.ProjectElevation + range.GetOffset(PlanViewPlane.CutPlane);
            }
            if (bottomLevel != null)
            {
                ViewSync.PendingLive2DPlanBottomZ = bottomLevel.ProjectElevation + range.GetOffset(PlanViewPlane.BottomClipPlane);
            }

            ViewSync.PendingLive2DNSTemplate = settings.TwoDNSViewName ?? String.Empty;
            ViewSync.PendingLive2DEWTemplate = settings.TwoDEWViewName ?? String.Empty;
            ViewSync.PendingLive2DForceRecreateNS = LiveSectionViewService.NeedsLive2DSectionRecreate(
                doc, LiveSectionViewService.Live2DSectionKind.NorthSouth,
                ViewSync.PendingLive2DPlanTopZ, ViewSync.PendingLive2DPlanBottomZ, out string nsReason);
            ViewSync.PendingLive2DForceRecreateEW = LiveSectionViewService.NeedsLive2DSectionRecreate(
                doc, LiveSectionViewService.Live2DSectionKind.EastWest,
                ViewSync.PendingLive2DPlanTopZ, ViewSync.PendingLive2DPlanBottomZ, out string ewReason);
            ViewSync.PendingLive2DOriginPlanViewId = plan.Id;
            ViewSync.LastActivePlanViewId = plan.Id;
            ViewSync.Live2DSection = true;
            ViewSync.PendingLive2DStartup = ViewSync.Live2DStartupPhase.CreateOrActivateNorthSouth;
            settings.SyncLive2Dsetting = true;

            ViewSyncLog.Info($"[ViewSync][Commands] Live 2D on from plan '{plan.Name}': " +
                             $"TopZ={ViewSync.PendingLive2DPlanTopZ:F2} BottomZ={ViewSync.PendingLive2DPlanBottomZ:F2} " +
                             $"RecreateNS={ViewSync.PendingLive2DForceRecreateNS} ({nsReason}) " +
                             $"RecreateEW={ViewSync.PendingLive2DForceRecreateEW} ({ewReason}).");
            return true;
        }

        internal static void Stop2D(ViewSyncSettingsStorage settings)
        {
            ViewSync.Live2DSection = false;
            ViewSync.ResetPendingLive2DStartup();
            settings.SyncLive2Dsetting = false;
            ViewSyncLog.Info("[ViewSync][Commands] Live 2D off.");
        }

        /// <summary>
        /// Creates or updates the live 3D view for the active plan, opens it, and leaves the plan to
        /// the Idling worker's PendingRestoreViewId; the raised sync event sets the section box from
        /// the plan. Returns false when the active view is not a floor or engineering plan or no
        /// view could be made.
        /// </summary>
        internal static bool Start3D(UIDocument uidoc, ViewSyncSettingsStorage settings)
        {
            ViewPlan plan = GetActivePlan(uidoc);
            if (plan == null)
            {
                return false;
            }

            Document doc = uidoc.Document;
            View3D view3D = null;
            using (Transaction t = new Transaction(doc, "ViewSync: Create Live 3D Section"))
            {
                if (t.Start() != TransactionStatus.Started)
                {
                    ViewSyncLog.Info("[ViewSync][Commands] Live 3D: could not start transaction.");
                    return false;
                }

                view3D = LiveSectionViewService.EnsureLive3DSectionExists(doc, settings.ThreeDSectionViewName, plan.Name);
                t.Commit();
            }

            if (view3D == null)
            {
                ViewSyncLog.Info("[ViewSync][Commands] Live 3D: no 3D view could be created.");
                return false;
            }

            ViewSync.Live3DSectionBox = true;
            ViewSync.LastActivePlanViewId = plan.Id;
            ViewSync.PendingLive3DForceSync = true;
            settings.SyncSectionBox3D = true;

            try
            {
                uidoc.ActiveView = view3D;
            }
            catch (Exception exc)
            {
                ViewSyncLog.Info($"[ViewSync][Commands] Live 3D: ActiveView failed ({exc.Message}); requesting view change.");
                uidoc.RequestViewChange(view3D);
            }
            ViewSync.PendingRestoreViewId = plan.Id;

            ViewSync.CmdLiveSync = true;
            if (!ViewSync.SyncEvent.IsPending && ViewSync.ArrangeViews)
            {
                ViewSync.SyncEvent.Raise();
            }

            ViewSyncLog.Info($"[ViewSync][Commands] Live 3D on from plan '{plan.Name}': view '{view3D.Name}' (Id={view3D.Id}).");
            return true;
        }

        internal static void Stop3D(ViewSyncSettingsStorage settings)
        {
            ViewSync.Live3DSectionBox = false;
            settings.SyncSectionBox3D = false;
            ViewSyncLog.Info("[ViewSync][Commands] Live 3D off.");
        }

        /// <summary>
        /// The plans ViewSyncEventHandler accepts: floor and engineering plans. For any other active
        /// view a TaskDialog says so and null is returned.
        /// </summary>
        private static ViewPlan GetActivePlan(UIDocument uidoc)
        {
            View view = uidoc.ActiveView;
            if (view is ViewPlan plan
                && (view.ViewType == ViewType.FloorPlan || view.ViewType == ViewType.EngineeringPlan))
            {
                return plan;
            }

            TaskDialog.Show("ViewSync", ViewSync.GetLocalizedText(
                "Msg_LiveSectionsRequirePlan",
                "Live sections start from a floor or engineering plan. Switch to a plan view and try again."));
            return null;
        }
    }
}
