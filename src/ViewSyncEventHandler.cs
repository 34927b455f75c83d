/*
 * Keeps live 2D section views and live 3D views aligned with a source plan view each time Revit
 * runs this external event handler. Execute picks the active plan, or the plan id stored by an
 * earlier run, and reads its zoom corners, falling back to corners cached in
 * ViewSync.LastPlanZoomCorners. It also reads the plan's cut and bottom-clip elevations. From
 * these it moves each live section's mark to the plan center, resizes its crop box, renames it and
 * zooms its open tab, then sets section boxes on live 3D views. Only on a command-driven run does
 * it redraw the plan's section indicator cut lines. All coordination goes through static ViewSync
 * fields: ArrangeViews gates the work, option flags choose the phases, and CmdLiveSync marks a
 * one-shot command run that is cleared at the end and on several early exits.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using View = Autodesk.Revit.DB.View;
using TaskDialog = Autodesk.Revit.UI.TaskDialog;

namespace ViewSync
{
    /// <summary>
    /// Revit external event handler whose single entry point is Execute; every model edit it makes
    /// opens and commits its own named Transaction, one per section or 3D view, rather than one
    /// transaction for the whole pass.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class ViewSyncEventHandler : IExternalEventHandler
    {
        /// <summary>
        /// Runs on Revit's API thread when the event is raised. It works in three ordered phases
        /// after resolving the source plan: live 2D sections, then live 3D views, then section
        /// indicator cut lines.
        /// </summary>
        public void Execute(UIApplication app)
        {
            // ArrangeViews is the master switch; it is read again inside both view loops so that
            // turning it off stops a pass partway through.
            if (!ViewSync.ArrangeViews)
                return;

            // With no active document there is nothing to sync; CmdLiveSync is left as it was on
            // this exit.
            if (app == null || app.ActiveUIDocument == null)
                return;

            try
            {

                Document doc = app.ActiveUIDocument.Document;
                // currentView may be replaced below by the stored fallback plan, so later code
                // must not assume it is the view on screen.
                View currentView = app.ActiveUIDocument.ActiveView;

                // ── Fallback: if the active view is not a plan (e.g. the user clicked
                // a section indicator head), use the last known active plan view so
                // section sync can still proceed. ──────────────────────────────────
                if (currentView.ViewType != ViewType.FloorPlan
                 && currentView.ViewType != ViewType.EngineeringPlan)
                {
                    // This id is written further down whenever a plan view is active, so it names
                    // the last plan seen by an earlier run.
                    ElementId fallbackId = ViewSync.LastActivePlanViewId;
                    if (fallbackId != null && fallbackId != ElementId.InvalidElementId)
                    {
                        // The stored id can point to a deleted element or to a non-view, in which
                        // case this yields null and the else branch exits.
                        View? fallbackView = doc.GetElement(fallbackId) as View;
                        if (fallbackView != null
                         && (fallbackView.ViewType == ViewType.FloorPlan
                          || fallbackView.ViewType == ViewType.EngineeringPlan))
                        {
                            // Logs the real active view name, read before currentView is
                            // overwritten with the fallback plan.
                            ViewSyncLog.Info($"[ViewSync][EventHandler] Active view '{app.ActiveUIDocument.ActiveView.Name}' is not a plan; " +
                                             $"using fallback plan view '{fallbackView.Name}' for section sync. CmdLiveSync={ViewSync.CmdLiveSync}");
                            currentView = fallbackView;
                        }
                        else
                        {
                            ViewSyncLog.Info($"[ViewSync][EventHandler] Early exit: active view not a plan and stored fallback Id={fallbackId} is invalid. " +
                                             $"CmdLiveSync={ViewSync.CmdLiveSync}");
                            // Stale fallback id: the command flag is cleared silently, without the
                            // dialog shown in the branch below.
                            ViewSync.CmdLiveSync = false;
                            return;
                        }
                    }
                    else
                    {
                        ViewSyncLog.Info($"[ViewSync][EventHandler] Early exit: ActiveView='{app.ActiveUIDocument.ActiveView.Name}' " +
                                         $"Type={app.ActiveUIDocument.ActiveView.ViewType} is not a plan view and no fallback is stored. " +
                                         $"CmdLiveSync={ViewSync.CmdLiveSync}");
                        // The dialog appears only for a command-driven run, so automatic runs fail
                        // quietly and only log.
                        if (ViewSync.CmdLiveSync)
                        {
                            TaskDialog.Show("ViewSync", "Active view is not a plan view.  Cannot complete section sync.  Switch to a plan view and execute the command again.");
                        }
                        ViewSync.CmdLiveSync = false;
                        return;
                    }
                }
                else
                {
                    // Remembers this plan so a later run started from a section head or other
                    // non-plan view can fall back to it.
                    ViewSync.LastActivePlanViewId = currentView.Id;
                }

                // Returns null when the plan is not open as a tab, which is the usual case when
                // the fallback plan was picked above.
                UIView currentUIView = GetUIViewForDBView(app, currentView);
                IList<XYZ> zoomCorners;
                if (currentUIView != null)
                {
                    zoomCorners = currentUIView.GetZoomCorners();
                }
                else
                {
                    // Without an open tab the live zoom cannot be read, so the corners cached from
                    // the last plan motion event are used if they form a usable pair.
                    IList<XYZ> cachedZoomCorners = TryGetCachedPlanZoomCorners();
                    if (cachedZoomCorners == null)
                    {
                        ViewSyncLog.Info("[ViewSync][EventHandler] Early exit: Plan view '" + currentView.Name + "' is not open and no valid cached plan zoom corners are available.");
                        ViewSync.CmdLiveSync = false;
                        return;
                    }

                    zoomCorners = cachedZoomCorners;
                    ViewSyncLog.Info("[ViewSync][EventHandler] Plan view '" + currentView.Name + "' is not open as a tab; using cached plan zoom corners from last plan motion event.");
                }
                // Cast current view to a plan view
                ViewPlan? currentPlanView = currentView as ViewPlan;

                // FloorPlan and EngineeringPlan views are expected to be ViewPlan instances; this
                // guard exits cleanly if the cast still fails.
                if (currentPlanView == null)
                {
                    ViewSyncLog.Info("[ViewSync][EventHandler] Early exit: source plan view '" + currentView.Name + "' could not be cast to ViewPlan.");
                    ViewSync.CmdLiveSync = false;
                    return;
                }

                // Get the plan view range
                PlanViewRange planViewRange = currentPlanView.GetViewRange();

                // Get the element ids of the cut plane and bottom clip plane levels
                Level? topLevel = doc.GetElement(planViewRange.GetLevelId(PlanViewPlane.CutPlane)) as Level;
                // Either lookup gives null when the plane's level id does not resolve to a Level
                // element, and the method then stops before any edits.
                Level? bottomLevel = doc.GetElement(planViewRange.GetLevelId(PlanViewPlane.BottomClipPlane)) as Level;

                if (topLevel == null || bottomLevel == null)
                {
                    ViewSyncLog.Info($"[ViewSync][EventHandler] Early exit: TopLevel={topLevel?.Name ?? "<null>"} " +
                                     $"BottomLevel={bottomLevel?.Name ?? "<null>"} could not be resolved.");
                    // Unlike most exits above, this one does not clear CmdLiveSync.
                    return;
                }

                // Offsets are separate from PlanViewRange.GetLevelId.
                // Actual elevation = level project elevation + plane offset.
                double cutPlaneOffset = planViewRange.GetOffset(PlanViewPlane.CutPlane);
                double bottomClipOffset = planViewRange.GetOffset(PlanViewPlane.BottomClipPlane);
                // Example: cut level at 10.0 with offset 4.0 gives viewTopZ 14.0; bottom level at
                // 10.0 with offset 0.0 gives viewBottomZ 10.0, a 4.0 range in Revit internal
                // units.
                double viewTopZ = topLevel.ProjectElevation + cutPlaneOffset;
                double viewBottomZ = bottomLevel.ProjectElevation + bottomClipOffset;

                // The zoom corners are two opposite corners of the plan's visible rectangle;
                // indexes 0 and 1 are read directly.
                XYZ rawCorner1 = zoomCorners[0];
                XYZ rawCorner2 = zoomCorners[1];

                // Midpoint of the two corners. Example: corners (0,0) and (40,20) give center
                // (20,10).
                var planCenter = new XYZ(
                    (rawCorner1.X + rawCorner2.X) / 2,
                    (rawCorner1.Y + rawCorner2.Y) / 2,
                    (rawCorner1.Z + rawCorner2.Z) / 2);

                // Section zoom uses half-range in X and Y.
                var xHalfRange = Math.Abs(rawCorner2.X - rawCorner1.X) / 2;
                var yHalfRange = Math.Abs(rawCorner2.Y - rawCorner1.Y) / 2;

                // A null plan name becomes empty so the name computations below always receive a
                // string.
                string? planViewName = currentPlanView.Name ?? string.Empty;
                // The NS, EW and 3D names are all derived from the source plan's name, so
                // switching plans renames the live views on this pass.
                string liveSectionNSName = LiveSectionViewService.ComputeNSSectionName(planViewName);
                string liveSectionEWName = LiveSectionViewService.ComputeEWSectionName(planViewName);
                string live3DSectionName  = LiveSectionViewService.Compute3DSectionName(planViewName);
                // Published to shared state so other code can find the live views by their current
                // names.
                ViewSync.Live2DNSName     = liveSectionNSName;
                ViewSync.Live2DEWName     = liveSectionEWName;
                ViewSync.Live3DSectionName = live3DSectionName;

                ViewSyncLog.Info($"[ViewSync][EventHandler] Execute: PlanView='{currentPlanView.Name}' Level='{currentPlanView.GenLevel?.Name}' " +
                                 $"TopZ={viewTopZ:F2} (level '{topLevel.Name}' {topLevel.ProjectElevation:F2}+{cutPlaneOffset:F2}) " +
                                 $"BottomZ={viewBottomZ:F2} (level '{bottomLevel.Name}' {bottomLevel.ProjectElevation:F2}+{bottomClipOffset:F2}) " +
                                 $"PlanCenter=({planCenter.X:F2},{planCenter.Y:F2}) " +
                                 $"ZoomCorners=[({zoomCorners[0].X:F2},{zoomCorners[0].Y:F2}) -> ({zoomCorners[1].X:F2},{zoomCorners[1].Y:F2})] " +
                                 $"Live2D={ViewSync.Live2DSection} Live3D={ViewSync.Live3DSectionBox} CmdLiveSync={ViewSync.CmdLiveSync}");

                // "LIVE 2D NS" / "LIVE 2D EW" views
                if (ViewSync.Live2DSection || ViewSync.CmdLiveSync)
                {
                    // One name predicate matches both the NS and the EW live sections; they are
                    // told apart later by orientation, not by name.
                    List<ViewSection> LiveSectionViews = new FilteredElementCollector(doc)
                        .OfCategory(BuiltInCategory.OST_Views)
                        .OfClass(typeof(ViewSection))
                        .Cast<ViewSection>()
                        .Where(s => LiveSectionViewService.IsCurrentUserLive2DSectionName(s.Name))
                        .ToList();

                    foreach (ViewSection LiveSectionView in LiveSectionViews)
                    {
                        // Re-checked per section so disabling sync mid-pass returns before
                        // touching further views.
                        if (!ViewSync.ArrangeViews)
                        {
                            return;
                        }

                        // Origin is read before any move; the delta below is measured from it.
                        XYZ? currentOrigin = LiveSectionView.Origin;

                        if (currentOrigin == null)
                        {
                            // A null origin stops the whole pass, including the 3D and indicator
                            // phases, not just this section.
                            MessageBox.Show("ViewSync: section Origin returned null.  returning");
                            return;
                        }

                        // The requested crop-box vertical percentages are always measured from the
                        // current plan top/bottom view range. The section origin offset is also based
                        // on the section center elevation, not on an already-percent-adjusted size range.
                        XYZ targetOrigin = ComputeSectionTargetOrigin(LiveSectionView, planCenter);
                        // The target keeps the section's own Z, so delta is purely horizontal and
                        // the mark only slides in plan.
                        XYZ delta = targetOrigin - currentOrigin;
                        // Orientation, not the current name, decides which name the section should
                        // carry.
                        bool sectionCutsNS = SectionCutsOnYAxis(LiveSectionView);
                        string intendedName = sectionCutsNS ? liveSectionNSName : liveSectionEWName;
                        // Case-insensitive, so a section whose name differs only in letter case is
                        // not renamed.
                        bool nameNeedsUpdate = !string.Equals(LiveSectionView.Name, intendedName, StringComparison.OrdinalIgnoreCase);

                        double targetOriginZ = targetOrigin.Z;
                        double planRangeZ    = viewTopZ - viewBottomZ;
                        // The percentages widen the plan range outward. Example: top 14, bottom
                        // 10, range 4, Live2DTopPercent 25 gives sectionTopZ 15, and
                        // Live2DBottomPercent 50 gives sectionBottomZ 8.
                        double sectionTopZ   = viewTopZ    + (ViewSync.Live2DTopPercent    / 100.0) * planRangeZ;
                        double sectionBottomZ= viewBottomZ - (ViewSync.Live2DBottomPercent / 100.0) * planRangeZ;
                        // An NS section's horizontal axis is world X, so it uses the plan's X
                        // half-range; an EW section uses the Y half-range. The crop is symmetric
                        // about the section origin.
                        double xHalfRangeCrop = sectionCutsNS ? xHalfRange : yHalfRange;
                        double cropXMin = -xHalfRangeCrop;
                        double cropXMax = xHalfRangeCrop;
                        // Crop Y is local to the section, relative to its origin elevation.
                        // Example: origin Z 10, bottom 8, top 15 gives local Y from -2 to 5.
                        double cropYMin = sectionBottomZ - targetOriginZ;
                        double cropYMax = sectionTopZ    - targetOriginZ;

                        // Check whether the crop box needs resizing — compare both
                        // width (X) and height (Y) so changes to either percentage
                        // are detected.
                        BoundingBoxXYZ? currentCropBox = LiveSectionView.CropBox;
                        // A 0.001 tolerance avoids rewriting an unchanged crop on every event
                        // because of floating-point noise. A null crop box counts as changed, but
                        // the crop write below still needs a non-null box.
                        bool cropNeedsUpdate = currentCropBox == null
                            || Math.Abs(currentCropBox.Min.X - cropXMin) > 0.001
                            || Math.Abs(currentCropBox.Max.X - cropXMax) > 0.001
                            || Math.Abs(currentCropBox.Min.Y - cropYMin) > 0.001
                            || Math.Abs(currentCropBox.Max.Y - cropYMax) > 0.001;

                        // Diagnostic: dump section orientation
                        if (currentCropBox != null)
                        {
                            // Orientation and crop transform are read only for the diagnostic log
                            // line.
                            XYZ svd = LiveSectionView.ViewDirection;
                            XYZ svr = LiveSectionView.RightDirection;
                            XYZ svu = LiveSectionView.UpDirection;
                            Transform svt = currentCropBox.Transform;
                            ViewSyncLog.Info($"[ViewSync][EventHandler] 2D section DIAG '{LiveSectionView.Name}': " +
                                             $"ViewDir=({svd.X:F2},{svd.Y:F2},{svd.Z:F2}) " +
                                             $"Right=({svr.X:F2},{svr.Y:F2},{svr.Z:F2}) " +
                                             $"Up=({svu.X:F2},{svu.Y:F2},{svu.Z:F2}) " +
                                             $"CropActive={LiveSectionView.CropBoxActive} " +
                                             $"CropMin=({currentCropBox.Min.X:F2},{currentCropBox.Min.Y:F2},{currentCropBox.Min.Z:F2}) " +
                                             $"CropMax=({currentCropBox.Max.X:F2},{currentCropBox.Max.Y:F2},{currentCropBox.Max.Z:F2}) " +
                                             $"TOrig=({svt.Origin.X:F2},{svt.Origin.Y:F2},{svt.Origin.Z:F2}) " +
                                             $"TBX=({svt.BasisX.X:F2},{svt.BasisX.Y:F2},{svt.BasisX.Z:F2}) " +
                                             $"TBZ=({svt.BasisZ.X:F2},{svt.BasisZ.Y:F2},{svt.BasisZ.Z:F2})");
                        }

                        // A section view is moved by moving its mark element. An invalid id here
                        // disables the move but not the crop or name updates.
                        ElementId markId = GetSectionMarkIdForSectionView(doc, LiveSectionView.Id);
                        // Null when the section is not open as a tab; zooming is then skipped
                        // further down.
                        UIView? liveSectionUIView = GetUIViewForDBView(app, LiveSectionView);

                        ViewSyncLog.Info($"[ViewSync][EventHandler] 2D section '{LiveSectionView.Name}': " +
                                         $"PlanCenter=({planCenter.X:F2},{planCenter.Y:F2}) " +
                                         $"OldPos=({currentOrigin.X:F2},{currentOrigin.Y:F2}) " +
                                         $"NewPos=({targetOrigin.X:F2},{targetOrigin.Y:F2}) " +
                                         $"Delta=({delta.X:F2},{delta.Y:F2}) " +
                                         $"IsZeroLength={delta.IsZeroLength()}");

                        ViewSyncLog.Info($"[ViewSync][EventHandler] 2D section '{LiveSectionView.Name}': " +
                                         $"PlanTopZ={viewTopZ:F2} PlanBottomZ={viewBottomZ:F2} " +
                                         $"AdjTopZ={sectionTopZ:F2} AdjBottomZ={sectionBottomZ:F2} " +
                                         $"TopPct={ViewSync.Live2DTopPercent:F1} BotPct={ViewSync.Live2DBottomPercent:F1} " +
                                         $"CurrentOriginZ={currentOrigin.Z:F2} TargetOriginZ={targetOriginZ:F2} " +
                                         $"NeedsMove={!delta.IsZeroLength()} " +
                                         $"CropNeedsUpdate={cropNeedsUpdate} " +
                                         $"NameNeedsUpdate={nameNeedsUpdate} " +
                                         $"ViewOpen={liveSectionUIView != null}");

                        // Nothing is opened when position, crop and name already match, so an
                        // unchanged section costs no transaction.
                        if (!delta.IsZeroLength() || cropNeedsUpdate || nameNeedsUpdate)
                        {
                            // Set only after a successful commit, so no caption refresh is queued
                            // for a rename that was rolled back.
                            bool renamedThisUpdate = false;
                            try
                            {
                                using Transaction moveT = new(doc, "ViewSync SyncSectionView");
                                // Start or commit failures are thrown into the catch below, which
                                // logs them and moves on to the next section.
                                if (moveT.Start() != TransactionStatus.Started)
                                    throw new Exception("Failed to start SyncSectionView transaction.");

                                if (!delta.IsZeroLength())
                                {
                                    // Without a mark the move is skipped, yet the crop and name
                                    // changes in the same transaction still go ahead.
                                    if (markId == ElementId.InvalidElementId)
                                        ViewSyncLog.Info("[ViewSync][EventHandler] 2D section '" + LiveSectionView.Name + "': section mark not found — cannot move.");
                                    else
                                        ElementTransformUtils.MoveElement(doc, markId, delta);
                                }

                                if (cropNeedsUpdate && currentCropBox != null)
                                {
                                    // Local Z keeps the current crop's depth values; only the
                                    // horizontal and vertical extents change.
                                    BoundingBoxXYZ newCropBox = new()
                                    {
                                        // The transform is read after the move, so the crop keeps the
                                        // section at its new position.
                                        Transform = LiveSectionView.CropBox.Transform,
                                        // Min/Max here are in the crop box local coordinate system.
                                        // Local Y corresponds to the section up axis, so it is clipped to
                                        // the adjusted plan Z range. Local X corresponds to the
                                        // section horizontal axis and is clipped to the live plan's current
                                        // zoom half-range around the center point.
                                        Min = new XYZ(cropXMin, cropYMin, currentCropBox.Min.Z),
                                        Max = new XYZ(cropXMax, cropYMax, currentCropBox.Max.Z)
                                    };
                                    LiveSectionView.CropBox = newCropBox;
                                    // The crop is switched on so the new extents actually clip the
                                    // section.
                                    LiveSectionView.CropBoxActive = true;
                                    ViewSyncLog.Info($"[ViewSync][EventHandler] Crop box updated '{LiveSectionView.Name}': " +
                                                     $"LocalX=[{cropXMin:F2}, {cropXMax:F2}] " +
                                                     $"LocalY=[{cropYMin:F2}, {cropYMax:F2}] " +
                                                     $"(AdjTopZ={sectionTopZ:F2} AdjBottomZ={sectionBottomZ:F2} TargetOriginZ={targetOriginZ:F2} HRange={xHalfRangeCrop:F2})");
                                }

                                if (nameNeedsUpdate)
                                {
                                    // Renamed inside the same transaction as the move and crop, so
                                    // all three commit or roll back together.
                                    LiveSectionView.Name = intendedName;
                                    ViewSyncLog.Info($"[ViewSync][EventHandler] Renamed live 2D section to '{intendedName}' (Id={LiveSectionView.Id}).");
                                }

                                if (moveT.Commit() != TransactionStatus.Committed)
                                    throw new Exception("Failed to commit SyncSectionView transaction.");

                                // Reached only after Commit succeeded.
                                renamedThisUpdate = nameNeedsUpdate;
                            }
                            catch (Exception ex)
                            {
                                // A failure is logged per section and does not stop the loop; the
                                // using block disposes the transaction.
                                ViewSyncLog.Info($"[ViewSync][EventHandler] 2D section '{LiveSectionView.Name}': " +
                                                 $"transaction failed: {ex.Message}");
                            }

                            if (renamedThisUpdate)
                            {
                                // Queued after the transaction closes so the open tab's caption
                                // can pick up the new name.
                                ViewSyncWorker.QueueLiveViewTabCaptionRefresh(app.ActiveUIDocument, LiveSectionView.Id);
                            }
                        }

                        if (liveSectionUIView != null)
                        {
                            XYZ? zoomRectMin = null;
                            XYZ? zoomRectMax = null;

                            bool lockedZoomApplied = false;
                            // Zoom lock keeps the user's current zoom size in the section tab and
                            // only recenters it horizontally on the plan center.
                            if (ViewSync.Live2DZoomLock)
                            {
                                lockedZoomApplied = TryComputeLockedSectionZoomRectangle(
                                    LiveSectionView,
                                    liveSectionUIView,
                                    planCenter,
                                    targetOrigin,
                                    out zoomRectMin,
                                    out zoomRectMax);
                            }

                            // Also used when the lock is on but the section's current zoom corners
                            // are unusable.
                            if (!lockedZoomApplied)
                            {
                                // ── Compute zoom rectangle for this section view ───────────
                                ComputeSectionZoomRectangle(
                                    LiveSectionView,
                                    planCenter,
                                    targetOrigin,
                                    xHalfRange,
                                    yHalfRange,
                                    sectionBottomZ,
                                    sectionTopZ,
                                    out zoomRectMin,
                                    out zoomRectMax);
                            }

                            // Both paths leave non-null rectangles here: the locked path returned
                            // true, or ComputeSectionZoomRectangle assigned both outputs.
                            ViewSyncLog.Info($"[ViewSync][EventHandler] 2D section zoom applied '{LiveSectionView.Name}': " +
                                             $"AdjTopZ={sectionTopZ:F2} " +
                                             $"AdjBottomZ={sectionBottomZ:F2} " +
                                             $"ZoomLock={ViewSync.Live2DZoomLock} " +
                                             $"ZoomMin=({zoomRectMin!.X:F2},{zoomRectMin.Y:F2},{zoomRectMin.Z:F2}) " +
                                             $"ZoomMax=({zoomRectMax!.X:F2},{zoomRectMax.Y:F2},{zoomRectMax.Z:F2})");
                            // A zoom changes only the UI view, not the model, which is why it sits
                            // outside every transaction.
                            liveSectionUIView.ZoomAndCenterRectangle(zoomRectMin, zoomRectMax);
                        }
                        else
                        {
                            ViewSyncLog.Info($"[ViewSync][EventHandler] 2D section zoom skipped '{LiveSectionView.Name}': " +
                                             $"UIView not found (view not open as tab). " +
                                             $"AdjTopZ={sectionTopZ:F2} AdjBottomZ={sectionBottomZ:F2}");
                        }
                    }
                }

                // Runs when live 3D sync is enabled or on a command-driven run, independent of the
                // 2D phase.
                if (ViewSync.Live3DSectionBox || ViewSync.CmdLiveSync)
                {
                    // View templates are excluded; only views whose names match the current user's
                    // live 3D naming are kept.
                    List<View3D> views3D = new FilteredElementCollector(app.ActiveUIDocument.Document)
                            .OfClass(typeof(View3D))
                            .Cast<View3D>()
                            .Where(v => !v.IsTemplate && LiveSectionViewService.IsCurrentUserLive3DSectionName(v.Name))
                            .ToList();

                    foreach (View3D v in views3D)
                    {
                        // Same mid-pass stop as in the 2D loop.
                        if (!ViewSync.ArrangeViews)
                        {
                            return;
                        }

                        bool renamedThisUpdate = false;

                        // The rename happens before the sheet, lock and perspective skips, so
                        // skipped views still get the current name.
                        if (!string.Equals(v.Name, live3DSectionName, StringComparison.OrdinalIgnoreCase))
                        {
                            try
                            {
                                using Transaction renameT = new(app.ActiveUIDocument.Document, "ViewSync Rename Live 3D Section");
                                if (renameT.Start() == TransactionStatus.Started)
                                {
                                    v.Name = live3DSectionName;
                                    if (renameT.Commit() == TransactionStatus.Committed)
                                    {
                                        // Records the name actually stored after commit.
                                        ViewSync.Live3DSectionName = v.Name;
                                        renamedThisUpdate = true;
                                        ViewSyncLog.Info($"[ViewSync][EventHandler] Renamed live 3D section to '{v.Name}' (Id={v.Id}).");
                                    }
                                }
                            }
                            catch (Exception renameEx)
                            {
                                ViewSyncLog.Info($"[ViewSync][EventHandler] Failed renaming live 3D section '{v.Name}' " +
                                                 $"to '{live3DSectionName}': {renameEx.Message}");
                            }
                        }

                        if (renamedThisUpdate)
                        {
                            // Refresh is queued only after the rename has committed.
                            ViewSyncWorker.QueueLiveViewTabCaptionRefresh(app.ActiveUIDocument, v.Id);
                        }

                        // With DoNotSyncViewsOnSheets enabled, 3D views placed on a sheet keep
                        // their section box.
                        if (ViewSync.DoNotSyncViewsOnSheets && ViewIsOnSheet(v))
                        {
                            continue;
                        }

                        // Locked 3D views are left untouched.
                        if (v.IsLocked)
                        {
                            continue;
                        }

                        //  Cannot set section crop on perspective 3D view
                        if (v.IsPerspective)
                        {
                            continue;
                        }

                        // When Live3DManuallySetCrop is enabled and a section box already exists,
                        // the existing section box is left unchanged.
                        bool keepExistingSectionBox = false;
                        // Used only to explain in the log where the box extents came from.
                        string zSource;

                        // In manual-crop mode, an existing section box is treated as user-defined
                        // and kept; only a view with no box yet gets the standard one.
                        if (ViewSync.Live3DManuallySetCrop)
                        {
                            BoundingBoxXYZ? existingBox = v.GetSectionBox();
                            if (existingBox != null)
                            {
                                keepExistingSectionBox = true;
                                zSource = "manual crop (existing section box left unchanged)";
                            }
                            else
                            {
                                // No existing section box yet, so fall through to the standard
                                // bottom/top clipping.
                                zSource = "plan view range bottom/top clip (no manual section box yet)";
                            }
                        }
                        else
                        {
                            zSource = "plan view range bottom/top clip";
                        }

                        if (keepExistingSectionBox)
                        {
                            // The name is still published even though the box is left alone.
                            ViewSync.Live3DSectionName = v.Name;
                            ViewSyncLog.Info($"[ViewSync][EventHandler] 3D section box update skipped '{v.Name}': " +
                                             $"ZSource='{zSource}'.");
                        }
                        else
                        {
                            // X and Y come straight from the plan's zoom corners, and Z from the
                            // unadjusted view range, so the 2D top and bottom percentages do not
                            // apply here. Example: corners (0,0) and (40,20) with range 10 to 14
                            // give a 40 by 20 by 4 box.
                            BoundingBoxXYZ boundingBox = new()
                            {
                                Min = new XYZ(zoomCorners[0].X, zoomCorners[0].Y, viewBottomZ),
                                Max = new XYZ(zoomCorners[1].X, zoomCorners[1].Y, viewTopZ)
                            };

                            ViewSyncLog.Info($"[ViewSync][EventHandler] 3D section box update '{v.Name}': " +
                                             $"ZSource='{zSource}' " +
                                             $"BBoxMin=({boundingBox.Min.X:F2},{boundingBox.Min.Y:F2},{boundingBox.Min.Z:F2}) " +
                                             $"BBoxMax=({boundingBox.Max.X:F2},{boundingBox.Max.Y:F2},{boundingBox.Max.Z:F2}) " +
                                             $"Size=({boundingBox.Max.X - boundingBox.Min.X:F2}W x {boundingBox.Max.Y - boundingBox.Min.Y:F2}D x {boundingBox.Max.Z - boundingBox.Min.Z:F2}H ft)");

                            try
                            {
                                using Transaction boxTransaction = new(app.ActiveUIDocument.Document, "ViewSync Sync3DSectionBox");
                                // Each 3D view gets its own transaction, so a failure on one does
                                // not roll back the others.
                                if (boxTransaction.Start() != TransactionStatus.Started)
                                    throw new Exception("Live Sync unable to start transaction");
                                v.SetSectionBox(boundingBox);
                                // The box is switched on so the new extents take effect even if
                                // the view's box was off.
                                v.IsSectionBoxActive = true;
                                if (boxTransaction.Commit() != TransactionStatus.Committed)
                                    throw new Exception("Live Sync unable to commit transaction");
                                ViewSync.Live3DSectionName = v.Name;
                                ViewSyncLog.Info($"[ViewSync][EventHandler] 3D section box transaction committed.");
                            }
                            catch (Exception ex)
                            {
                                ViewSyncLog.Info("[ViewSync][EventHandler] Exception setting 3D section box: " + ex.Message);
                                // A failure clears the command flag but the loop continues with
                                // the next 3D view.
                                ViewSync.CmdLiveSync = false;
                            }
                        }
                    }
                }

                // Indicator cut lines are redrawn only while live 2D sync or a sync session is on.
                bool doRefresh = ViewSync.Live2DSection || ViewSync.Syncing;

                // ── Update section indicator cut-lines ────────────────────────────────
                // Write the current plan view's zoom rectangle onto every section
                // that references it.
                if (ViewSync.CmdLiveSync && doRefresh && currentPlanView != null)
                {
                    // All indicator cut lines for this plan are updated in one transaction, and
                    // only on a command-driven run.
                    try
                    {
                        using Transaction indicatorT = new(doc, "ViewSync: Update Section Indicators");
                        if (indicatorT.Start() == TransactionStatus.Started)
                        {
                            // Uses the same center and half-ranges that drove the section moves,
                            // so the cut lines match the section positions.
                            LiveSectionViewService.UpdateSectionCutLinesForPlanView(
                                doc,
                                currentPlanView,
                                planCenter,
                                xHalfRange,
                                yHalfRange,
                                ViewSync.Live2DSectionColorArgb,
                                ViewSync.Live2DSectionLineWeight);
                            indicatorT.Commit();
                        }
                    }
                    catch (Exception ex)
                    {
                        // Failures here are logged and do not prevent the flag reset below.
                        ViewSyncLog.Info($"[ViewSync][EventHandler] Section indicator update failed: {ex.Message}");
                    }
                }
                // Clears the one-shot command flag after a full pass, so the next automatic event
                // runs without command behaviour.
                ViewSync.CmdLiveSync = false;
            }
            catch (Exception ex)
            {
                // Catches anything not handled above so the exception does not escape the handler,
                // and clears the command flag.
                ViewSyncLog.Info("[ViewSync][EventHandler] Unhandled exception: " + ex.GetType().Name + ": " + ex.Message);
                ViewSync.CmdLiveSync = false;
            }
        }
        /// <summary>
        /// Reads the view's sheet number parameter. The literal "---" counts as not placed; any
        /// other value, null included, counts as on a sheet.
        /// </summary>
        private bool ViewIsOnSheet(View view)
        {
            string sheetNumber = view.get_Parameter(BuiltInParameter.VIEWPORT_SHEET_NUMBER).AsString();

            if (sheetNumber != "---")
                return true;

            return false;
        }
        /// <summary>
        /// Linear scan of the active document's open view tabs; returns null when the view is not
        /// open as a tab.
        /// </summary>
        private UIView GetUIViewForDBView(UIApplication uiApp, View DBView)
        {
            IList<UIView> uiViews = uiApp.ActiveUIDocument.GetOpenUIViews();

            foreach (UIView uiView in uiViews)
            {
                if (uiView.ViewId == DBView.Id)
                    return uiView;
            }

            return null;
        }

        /// <summary>
        /// Linear scan of every placed section head (their types have no SECTION_VIEW); the first one
        /// whose SECTION_VIEW matches is taken.
        /// </summary>
        private ElementId GetSectionMarkIdForSectionView(Document revitDoc, ElementId SectionViewId)
        {
            var filteredElements = new FilteredElementCollector(revitDoc);
            filteredElements.OfCategory(BuiltInCategory.OST_SectionHeads).WhereElementIsNotElementType();

            foreach (var element in filteredElements.ToElements())
            {
                if (element.get_Parameter(BuiltInParameter.SECTION_VIEW).AsElementId() == SectionViewId)
                    return element.Id;
            }

            // No placed head references this view; the caller then skips only the move.
            return ElementId.InvalidElementId;
        }

        /// <summary>
        /// Returns true when the section corresponds to an N-S cut line,
        /// i.e. its ViewDirection is predominantly along the Y world axis.
        /// </summary>
        private static bool SectionCutsOnYAxis(ViewSection section)
        {
            // Example: a ViewDirection of (0,1,0) gives true, so the section is treated as NS. At
            // exactly 45 degrees, where |X| equals |Y|, it returns false and the section is
            // treated as EW.
            XYZ viewDir = section.ViewDirection;
            return Math.Abs(viewDir.Y) > Math.Abs(viewDir.X);
        }

        /// <summary>
        /// Computes the section origin target using only the live plan center.
        /// </summary>
        private static XYZ ComputeSectionTargetOrigin(ViewSection section, XYZ planCenter)
        {
            // Keeping the section's existing Z makes the move delta purely horizontal.
            return new XYZ(planCenter.X, planCenter.Y, section.Origin.Z);
        }


        /// <summary>
        /// Computes the UIView zoom rectangle for a live section view from the plan center,
        /// the plan's horizontal half-ranges and the given bottom/top elevations.
        /// </summary>
        private static void ComputeSectionZoomRectangle(
            ViewSection section,
            XYZ planCenter,
            XYZ sectionOrigin,
            double xHalfRange,
            double yHalfRange,
            double viewBottomZ,
            double viewTopZ,
            out XYZ zoomRectMin,
            out XYZ zoomRectMax)
        {
            // Example for NS: center X 20, half-range 20, Z 8 to 15 gives (0, oy, 8) to (40, oy,
            // 15), where oy is the section origin's Y, so the rectangle lies in the section's
            // plane.
            if (SectionCutsOnYAxis(section))
            {
                // N-S section: view plane is XZ, horizontal axis is world X
                zoomRectMin = new XYZ(planCenter.X - xHalfRange, sectionOrigin.Y, viewBottomZ);
                zoomRectMax = new XYZ(planCenter.X + xHalfRange, sectionOrigin.Y, viewTopZ);
            }
            else
            {
                // E-W section: view plane is YZ, horizontal axis is world Y
                zoomRectMin = new XYZ(sectionOrigin.X, planCenter.Y - yHalfRange, viewBottomZ);
                zoomRectMax = new XYZ(sectionOrigin.X, planCenter.Y + yHalfRange, viewTopZ);
            }
        }

        /// <summary>
        /// Computes a section zoom rectangle from the live UIView's current zoom window.
        /// This is used only when the 2D zoom lock is enabled; it keeps the current zoom
        /// size and recenters it horizontally on the plan center.
        /// </summary>
        private static bool TryComputeLockedSectionZoomRectangle(
            ViewSection section,
            UIView sectionUIView,
            XYZ planCenter,
            XYZ sectionOrigin,
            out XYZ? zoomRectMin,
            out XYZ? zoomRectMax)
        {
            // Both outputs start null so a false return tells the caller to compute the default
            // rectangle.
            zoomRectMin = null;
            zoomRectMax = null;

            // Any null input makes the method fall back to the computed rectangle.
            if (section == null || sectionUIView == null || planCenter == null || sectionOrigin == null)
                return false;

            IList<XYZ> currentZoomCorners = sectionUIView.GetZoomCorners();
            // Fewer than two corners, or two coincident corners, give no size to preserve.
            if (!ZoomCornersAreUsable(currentZoomCorners))
                return false;

            double currentCenterZ = (currentZoomCorners[0].Z + currentZoomCorners[1].Z) / 2.0;
            // The 0.001 floor keeps the rectangle from collapsing. Example: current Z corners 5
            // and 25 give center 15 and half-height 10, so Z stays 5 to 25 while the horizontal
            // span is recentered on the plan.
            double currentHalfHeight = Math.Max(Math.Abs(currentZoomCorners[1].Z - currentZoomCorners[0].Z) / 2.0, 0.001);

            if (SectionCutsOnYAxis(section))
            {
                // Width is kept from the current window along the section's horizontal world axis:
                // X for NS, Y for EW.
                double currentHalfWidth = Math.Max(Math.Abs(currentZoomCorners[1].X - currentZoomCorners[0].X) / 2.0, 0.001);
                zoomRectMin = new XYZ(planCenter.X - currentHalfWidth, sectionOrigin.Y, currentCenterZ - currentHalfHeight);
                zoomRectMax = new XYZ(planCenter.X + currentHalfWidth, sectionOrigin.Y, currentCenterZ + currentHalfHeight);
            }
            else
            {
                double currentHalfWidth = Math.Max(Math.Abs(currentZoomCorners[1].Y - currentZoomCorners[0].Y) / 2.0, 0.001);
                zoomRectMin = new XYZ(sectionOrigin.X, planCenter.Y - currentHalfWidth, currentCenterZ - currentHalfHeight);
                zoomRectMax = new XYZ(sectionOrigin.X, planCenter.Y + currentHalfWidth, currentCenterZ + currentHalfHeight);
            }

            return true;
        }
        /// <summary>
        /// Name Revit uses to identify this external event handler.
        /// </summary>
        public string GetName()
        {
            return "ViewSyncHandler";
        }

        /// <summary>
        /// Returns a new two-element list built from the shared cache, or null when the cache is
        /// not a usable pair.
        /// </summary>
        private static IList<XYZ>? TryGetCachedPlanZoomCorners()
        {
            IList<XYZ>? cached = ViewSync.LastPlanZoomCorners;
            if (!ZoomCornersAreUsable(cached))
                return null;

            return new List<XYZ> { cached![0], cached[1] };
        }

        /// <summary>
        /// Usable means at least two non-null corners that are not almost equal; coincident corners
        /// would give zero half-ranges.
        /// </summary>
        private static bool ZoomCornersAreUsable(IList<XYZ>? zoomCorners)
        {
            if (zoomCorners == null || zoomCorners.Count < 2)
                return false;

            if (zoomCorners[0] == null || zoomCorners[1] == null)
                return false;

            return !zoomCorners[0].IsAlmostEqualTo(zoomCorners[1]);
        }
    }
}
