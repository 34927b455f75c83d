/*
 * Runs inside Revit's Idling event to make open views follow the zoom and pan of the active view.
 * IdlingWorker first handles one-shot work in a fixed order: the phased live 2D section startup, a
 * pending view restore, then queued tab-caption refreshes. It ends the cycle as soon as one of
 * them acts. It then compares the active view's zoom corners with a stored baseline and defers a
 * detected pan or zoom until the corners settle and no navigation button is held. After that it
 * raises the live section external event and pushes the rectangle to other open 3D, plan, ceiling,
 * area, elevation and section views. Plan-to-3D sync measures pan and zoom against a per-target
 * camera lock kept in a static dictionary, and ResetSyncState clears that dictionary together with
 * the other static trackers.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.UI;
using Autodesk.Revit.DB;
using System.Linq;
using System.Windows.Forms;
using ViewSync.Extensions;
using ViewSync.Utilities;
using View = Autodesk.Revit.DB.View;
using System.Globalization;

namespace ViewSync
{
    /// <summary>
    /// Performs the work of the idling handler.
    /// Applies zoom and pan to different view types based on the active view.
    /// </summary>
    public static class ViewSyncWorker
    {
        /// <summary>
        /// Converts an ElementId to its integer representation.
        /// </summary>
        /// <param name="elementId">The element ID to convert.</param>
        /// <returns>The integer representation of the element ID, or -1 if the element ID is null or cannot be converted.</returns>
        private static int GetElementIdAsInt(Autodesk.Revit.DB.ElementId elementId)
        {
            // Returns -1 for a null id so callers test a single sentinel; every negative result is
            // treated as no usable id, e.g. GetOrCreatePlanTo3DCameraLockState returns null and
            // _lastActiveViewId starts at that value.
            if (elementId == null)
                return -1;

            // The integer is read from the id's text, so any id whose string form does not parse
            // as a 32-bit integer also maps to -1. This value keys both the camera-lock dictionary
            // and the active-view tracker, so both must be derived through this same method to
            // match.
            if (!int.TryParse(elementId.ToString(), out int intValue))
                return -1;
            return intValue;
        }

        public static int count = 0;
        /// <summary>
        /// delay counts half-second steps: IdlingWorker clamps it at zero, multiplies by 500 ms and
        /// then raises the result to MinimumInteractionSettleMilliseconds, so delay 3 waits 1500 ms
        /// while delay 0 or 1 still waits 1000 ms.
        /// </summary>
        public static int delay = 0;
        /// <summary>
        /// Prefix on every TraceSync line so the plan-to-3D trace messages can be picked out of the
        /// shared log.
        /// </summary>
        private const string SyncTracePrefix = "[ViewSync][2D->3D Sync]";
        /// <summary>
        /// Shared zero tolerance for vector lengths, divisors, plan sizes, the forward direction's
        /// Z and floor-elevation changes; anything at or under it is treated as zero.
        /// </summary>
        private const double Epsilon = 1e-6;
        /// <summary>
        /// Smallest half width, half height or half depth of any 3D zoom rectangle built here, so a
        /// tiny zoom ratio or a flat section box never collapses the rectangle to a line or point.
        /// </summary>
        private const double MinimumHalfExtent = 0.01;
        /// <summary>
        /// Lower and upper clamps for plan-to-3D zoom ratios in NormalizeZoomScale; a ratio of 0.01
        /// becomes 0.05 and 25 becomes 20.
        /// </summary>
        private const double MinimumZoomScale = 0.05;
        private const double MaximumZoomScale = 20.0;
        /// <summary>
        /// Ratios within 0.25 percent of 1.0 are snapped to exactly 1.0, so 1.002 leaves the 3D
        /// extents untouched instead of drifting by rounding noise.
        /// </summary>
        private const double ZoomScaleNoiseFloor = 0.0025;
        /// <summary>
        /// Floor for the pan/zoom debounce window in milliseconds; a deferred sync never runs
        /// sooner than one second after the last detected corner change, whatever delay is set to.
        /// </summary>
        private const double MinimumInteractionSettleMilliseconds = 1000.0;
        /// <summary>
        /// Fixed multipliers for the Live 3D zoom levels, applied to the combined zoom ratio;
        /// values under 1.0 shrink the 3D rectangle and values above widen it, e.g. VERY_TIGHT
        /// turns half width 20 into 14 and VERY_LOOSE into 28.
        /// </summary>
        private const double Live3DZoomScaleVeryTight = 0.70;
        private const double Live3DZoomScaleTight = 0.85;
        private const double Live3DZoomScaleLoose = 1.20;
        private const double Live3DZoomScaleVeryLoose = 1.40;

        /// <summary>
        /// Integer id of the active view seen in the previous idle cycle; -1 means none, so the
        /// first cycle after start or reset is handled as an active-view change and only records a
        /// baseline.
        /// </summary>
        private static int _lastActiveViewId = -1;
        /// <summary>
        /// Camera lock per target 3D view, keyed by the integer view id. Entries are created on the
        /// first plan-to-3D sync of that view and reused afterwards. They are removed when that 3D
        /// view itself becomes the synced source, and all are cleared by ResetSyncState.
        /// </summary>
        private static readonly Dictionary<int, PlanTo3DCameraLockState> _planTo3DCameraLockByViewId = new Dictionary<int, PlanTo3DCameraLockState>();
        /// <summary>
        /// UTC time of the latest detected corner change; each new motion restarts the debounce
        /// window from here.
        /// </summary>
        private static DateTime _lastCornerChangeTime = DateTime.MinValue;
        /// <summary>
        /// True while a detected pan or zoom waits for the debounce window to pass; cleared when
        /// the deferred sync runs, on an active-view change, on a forced Live 3D sync and on reset.
        /// </summary>
        private static bool _pendingSyncRequest = false;
        /// <summary>
        /// Views waiting for a caption refresh, in arrival order;
        /// TryRunPendingLiveTabCaptionRefresh activates one of them per idle cycle.
        /// </summary>
        private static readonly Queue<ElementId> _pendingLiveTabCaptionRefreshQueue = new Queue<ElementId>();
        /// <summary>
        /// Mirror of the queue keyed by the id's string, compared ordinally, so the same view is
        /// never queued twice; an entry is removed as soon as its id is dequeued.
        /// </summary>
        private static readonly HashSet<string> _pendingLiveTabCaptionRefreshSet = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// View to return to after the queue drains. Only the first queue call of a batch sets it,
        /// so the view the user was on before any refresh activation is the one restored.
        /// </summary>
        private static ElementId _pendingLiveTabCaptionRestoreViewId = ElementId.InvalidElementId;

        /// <summary>
        /// Camera state locked for a target 3D view while syncing from plan views.
        /// </summary>
        private sealed class PlanTo3DCameraLockState
        {
            /// <summary>
            /// Eye height kept for every later camera move; ApplyPlanTo3DCameraLock only slides the
            /// eye horizontally.
            /// </summary>
            public double LockedEyeZ { get; set; }
            /// <summary>
            /// Vertical range recorded when the lock is made; a change of floor elevation rewrites
            /// only the bottom, while the top stays as first computed.
            /// </summary>
            public double LockedTopZ { get; set; }
            public double LockedBottomZ { get; set; }
            /// <summary>
            /// Unit camera directions frozen at lock creation; up is made orthogonal to forward so
            /// the pair can build a ViewOrientation3D.
            /// </summary>
            public XYZ LockedForwardDirection { get; set; }
            public XYZ LockedUpDirection { get; set; }
            /// <summary>
            /// Plan rectangle center and size at lock creation, with the center moved again on a
            /// floor change. Later syncs measure pan as a center delta from here and zoom as the
            /// ratio of the current plan size to this size.
            /// </summary>
            public XYZ LockedPlanCenter { get; set; }
            public double LockedPlanWidth { get; set; }
            public double LockedPlanHeight { get; set; }
            /// <summary>
            /// 3D look-at center (plan center XY at floor elevation) and half sizes of the 3D zoom
            /// rectangle; the half sizes start as half the plan width and height and are scaled by
            /// the zoom ratio on each sync.
            /// </summary>
            public XYZ Locked3DCenter { get; set; }
            public double Locked3DHalfWidth { get; set; }
            public double Locked3DHalfHeight { get; set; }
            /// <summary>
            /// Floor elevation the lock was made or last rebased for; a difference above Epsilon
            /// rebases the plan and 3D centers.
            /// </summary>
            public double LockedPlanElevationBase { get; set; }
        }

        /// <summary>
        /// Writes only when the debug level is enabled, but callers build the interpolated message
        /// first, which is why costly messages elsewhere are also wrapped in
        /// IsSyncDiagnosticsEnabled checks.
        /// </summary>
        private static void TraceSync(string message)
        {
            if (!ViewSyncLog.IsEnabled(Pelogic.Logging.PelogicLogLevel.Debug))
                return;

            ViewSyncLog.Debug($"{SyncTracePrefix} {message}");
        }

        /// <summary>
        /// Cheaply checks whether sync diagnostics are enabled through
        /// the shared Solletro flag.
        /// </summary>
        private static bool IsSyncDiagnosticsEnabled()
        {
            return ViewSyncLog.IsEnabled(Pelogic.Logging.PelogicLogLevel.Debug);
        }

        /// <summary>
        /// Invariant culture and four decimals keep trace output identical across machine locales,
        /// e.g. (1.5000, -2.0000, 0.0000).
        /// </summary>
        private static string FormatPoint(XYZ point)
        {
            if (point == null)
                return "<null>";

            return $"({point.X.ToString("F4", CultureInfo.InvariantCulture)}, {point.Y.ToString("F4", CultureInfo.InvariantCulture)}, {point.Z.ToString("F4", CultureInfo.InvariantCulture)})";
        }

        /// <summary>
        /// Shows only the first two corners, the pair that GetZoomCorners returns and
        /// ZoomAndCenterRectangle takes.
        /// </summary>
        private static string FormatRectangle(IList<XYZ> corners)
        {
            if (corners == null || corners.Count < 2)
                return "<invalid rectangle>";

            return $"[{FormatPoint(corners[0])} -> {FormatPoint(corners[1])}]";
        }

        private static string FormatViewIdentity(View view)
        {
            if (view == null)
                return "<null view>";

            return $"'{view.Name}' (Id={GetElementIdAsInt(view.Id)}, Type={view.ViewType})";
        }

        private static string FormatOrientation(ViewOrientation3D orientation)
        {
            if (orientation == null)
                return "<null orientation>";

            return $"Eye={FormatPoint(orientation.EyePosition)}, " +
                   $"Forward={FormatPoint(orientation.ForwardDirection)}, " +
                   $"Up={FormatPoint(orientation.UpDirection)}";
        }

        /// <summary>
        /// A vector shorter than Epsilon cannot be normalized, so the fallback is returned as
        /// given; every caller here passes a fallback that is already unit length.
        /// </summary>
        private static XYZ NormalizeOrFallback(XYZ vector, XYZ fallback)
        {
            if (vector == null || vector.GetLength() < Epsilon)
                return fallback;

            return vector.Normalize();
        }

        /// <summary>
        /// Forward direction for a new camera lock: the target view's current forward, or a fixed
        /// downward diagonal when that is missing or of zero length.
        /// </summary>
        private static XYZ BuildLockedForwardDirection(XYZ sourceForward)
        {
            XYZ fallbackForward = new XYZ(0.5, 0.5, -0.70710678118);
            return NormalizeOrFallback(sourceForward, fallbackForward);
        }

        /// <summary>
        /// Midpoint of the two corners in X and Y, with Z replaced by fallbackZ; corners (0,0) and
        /// (10,4) with fallbackZ 3 give (5,2,3), and a missing pair gives (0,0,fallbackZ).
        /// </summary>
        private static XYZ GetZoomCenter(IList<XYZ> zoomCorners, double fallbackZ)
        {
            if (zoomCorners == null || zoomCorners.Count < 2)
                return new XYZ(0.0, 0.0, fallbackZ);

            return new XYZ((zoomCorners[0].X + zoomCorners[1].X) / 2.0,
                           (zoomCorners[0].Y + zoomCorners[1].Y) / 2.0,
                           fallbackZ);
        }

        /// <summary>
        /// Absolute difference, so corner order does not matter; 0 when the pair is missing, which
        /// the lock code then replaces with 1.0.
        /// </summary>
        private static double GetZoomWidth(IList<XYZ> zoomCorners)
        {
            if (zoomCorners == null || zoomCorners.Count < 2)
                return 0.0;

            return Math.Abs(zoomCorners[1].X - zoomCorners[0].X);
        }

        private static double GetZoomHeight(IList<XYZ> zoomCorners)
        {
            if (zoomCorners == null || zoomCorners.Count < 2)
                return 0.0;

            return Math.Abs(zoomCorners[1].Y - zoomCorners[0].Y);
        }

        /// <summary>
        /// Caches the latest known plan zoom corners.
        /// </summary>
        private static void UpdatePlanZoomCornerCache(View activeView, IList<XYZ> activeViewRectangle)
        {
            // Leaves the shared cache untouched unless the active view is a handled plan type with
            // two non-null corners, so a 3D or elevation view never overwrites the last plan
            // rectangle.
            if (activeView == null || activeViewRectangle == null || activeViewRectangle.Count < 2)
                return;

            if (!activeView.IsHandledPlanType())
                return;

            if (activeViewRectangle == null || activeViewRectangle.Count < 2 ||
                activeViewRectangle[0] == null || activeViewRectangle[1] == null)
            {
                return;
            }

            // The shared list is indexed at 0 and 1 below, so it is rebuilt with two placeholder
            // points when missing or short.
            if (ViewSync.LastPlanZoomCorners == null || ViewSync.LastPlanZoomCorners.Count < 2)
            {
                ViewSync.LastPlanZoomCorners = new List<XYZ>();
                ViewSync.LastPlanZoomCorners.Add(new XYZ(0, 0, 0));
                ViewSync.LastPlanZoomCorners.Add(new XYZ(0, 0, 0));
            }

            // Corners are stored together with the plan's id so later readers know which plan the
            // rectangle belongs to.
            ViewSync.LastPlanZoomCorners[0] = activeViewRectangle[0];
            ViewSync.LastPlanZoomCorners[1] = activeViewRectangle[1];
            ViewSync.LastActivePlanViewId = activeView.Id;
        }

        /// <summary>
        /// Captures API's live UI zoom corners immediately before Sync acts.
        /// If capture fails, falls back to cached/sampled values.
        /// </summary>
        private static IList<XYZ> CaptureActiveZoomCornersOrFallback(UIView activeUIView, IList<XYZ> fallbackRectangle)
        {
            // Without a UI view there is nothing to re-read, so the earlier sample is kept.
            if (activeUIView == null)
                return fallbackRectangle;

            // Reads the corners again after any document change earlier in the cycle; the result
            // is used only when it has two non-null points, otherwise the caller's rectangle is
            // returned unchanged.
            IList<XYZ> capturedRectangle = activeUIView.GetZoomCorners();
            if (capturedRectangle == null || capturedRectangle.Count < 2 ||
                capturedRectangle[0] == null || capturedRectangle[1] == null)
            {
                return fallbackRectangle;
            }

            return capturedRectangle;
        }

        /// <summary>
        /// Re-saves the existing 2D guide crosshair in the current source plan.
        /// Triggered only when the user opens/activates a plan or pans/zooms that plan
        /// while ViewSync is running, so the new Section Lines use the fixed Live 2D color.
        /// </summary>
        private static void RefreshLive2DGuideCrosshairIfNeeded(
            UIDocument uidoc,
            View activeView,
            IList<XYZ> activeViewRectangle,
            string triggerReason)
        {
            // Runs only while views are being arranged and either sync or the Live 2D section is
            // on; otherwise the crosshair is left as it is.
            bool liveSectionCreationInProgress = ViewSync.Syncing || ViewSync.Live2DSection;
            if (!ViewSync.ArrangeViews || !liveSectionCreationInProgress)
                return;

            if (uidoc == null || uidoc.Document == null || activeView == null)
                return;

            if (!activeView.IsHandledPlanType())
                return;

            if (activeViewRectangle == null || activeViewRectangle.Count < 2 ||
                activeViewRectangle[0] == null || activeViewRectangle[1] == null)
            {
                return;
            }

            // The crosshair update takes a ViewPlan, so a handled plan type that is not a ViewPlan
            // is skipped.
            ViewPlan sourcePlan = activeView as ViewPlan;
            if (sourcePlan == null)
                return;

            // Half of the visible width and height: corners (0,0) and (20,10) give half extents 10
            // and 5. A zero extent in either direction ends the call before any transaction opens.
            double visibleHalfWidth = Math.Abs(activeViewRectangle[1].X - activeViewRectangle[0].X) / 2.0;
            double visibleHalfHeight = Math.Abs(activeViewRectangle[1].Y - activeViewRectangle[0].Y) / 2.0;

            if (visibleHalfWidth <= Epsilon || visibleHalfHeight <= Epsilon)
                return;

            // Center Z is the mean of the corner Zs, passed as the fallback so GetZoomCenter keeps
            // it.
            double centerZ = (activeViewRectangle[0].Z + activeViewRectangle[1].Z) / 2.0;
            XYZ activeViewCenter = GetZoomCenter(activeViewRectangle, centerZ);

            try
            {
                // Updating section lines changes the document, so it runs in its own transaction;
                // if that cannot start, nothing is changed and nothing is logged.
                using (Transaction t = new Transaction(uidoc.Document, "ViewSync: Refresh 2D Guide Crosshair"))
                {
                    if (t.Start() != TransactionStatus.Started)
                        return;

                    LiveSectionViewService.UpdateSectionCutLinesForPlanView(
                        uidoc.Document,
                        sourcePlan,
                        activeViewCenter,
                        visibleHalfWidth,
                        visibleHalfHeight,
                        ViewSync.Live2DSectionColorArgb,
                        ViewSync.Live2DSectionLineWeight);

                    t.Commit();
                }

                if (IsSyncDiagnosticsEnabled())
                {
                    TraceSync($"Refreshed fixed 2D guide crosshair ({triggerReason}) for {FormatViewIdentity(sourcePlan)} " +
                              $"Center={FormatPoint(activeViewCenter)} " +
                              $"HalfRanges=({visibleHalfWidth:F4}, {visibleHalfHeight:F4}).");
                }
            }
            catch (Exception exc)
            {
                // Failures are logged and swallowed so the idling handler continues with the rest
                // of the cycle.
                ViewSyncLog.Info($"[ViewSync][Worker] Failed to refresh fixed 2D guide crosshair ({triggerReason}) " +
                           $"for '{sourcePlan.Name}': {exc.Message}");
            }
        }

        /// <summary>
        /// Normalizes a raw plan-zoom ratio, snapping noise to 1.0 and clamping extremes.
        /// </summary>
        private static double NormalizeZoomScale(double rawScale)
        {
            // Non-finite or non-positive ratios fall back to 1.0, meaning no change. Otherwise
            // 1.002 snaps to 1.0, 0.01 clamps to 0.05, 25 clamps to 20, and 0.5 passes through.
            if (double.IsNaN(rawScale) || double.IsInfinity(rawScale) || rawScale <= 0.0)
                return 1.0;

            if (Math.Abs(rawScale - 1.0) <= ZoomScaleNoiseFloor)
                return 1.0;

            if (rawScale < MinimumZoomScale)
                return MinimumZoomScale;
            if (rawScale > MaximumZoomScale)
                return MaximumZoomScale;

            return rawScale;
        }

        /// <summary>
        /// Returns the fixed Live 3D zoom multiplier assigned to a selected ZoomLevel.
        /// </summary>
        private static double GetLive3DZoomLevelScale(ViewSyncZoomLevel zoomLevel)
        {
            // STANDARD and any value not listed map to 1.0, leaving the combined zoom ratio
            // unchanged.
            switch (zoomLevel)
            {
                case ViewSyncZoomLevel.VERY_TIGHT:
                    return Live3DZoomScaleVeryTight;
                case ViewSyncZoomLevel.TIGHT:
                    return Live3DZoomScaleTight;
                case ViewSyncZoomLevel.LOOSE:
                    return Live3DZoomScaleLoose;
                case ViewSyncZoomLevel.VERY_LOOSE:
                    return Live3DZoomScaleVeryLoose;
                case ViewSyncZoomLevel.STANDARD:
                default:
                    return 1.0;
            }
        }

        /// <summary>
        /// Returns the axis-aligned bounds of the target 3D view section box in world coordinates.
        /// </summary>
        private static bool TryGetLive3DSectionBoxBounds(View3D target3DView, out XYZ minPoint, out XYZ maxPoint)
        {
            // Outputs stay null whenever false is returned, so callers must test the result before
            // using them.
            minPoint = null;
            maxPoint = null;

            if (target3DView == null)
                return false;

            BoundingBoxXYZ sectionBox;
            try
            {
                // Reading the section box can throw; that is traced and reported as no bounds,
                // letting the caller fall back to plan-based extents.
                sectionBox = target3DView.GetSectionBox();
            }
            catch (Exception exc)
            {
                TraceSync($"Unable to get section box for {FormatViewIdentity(target3DView)} while applying Live 3D ZoomFit: {exc.Message}");
                return false;
            }

            if (sectionBox == null || sectionBox.Min == null || sectionBox.Max == null)
                return false;

            // Min and Max are in the box's own coordinates; a missing transform is treated as
            // identity.
            Transform boxTransform = sectionBox.Transform ?? Transform.Identity;
            XYZ localMin = sectionBox.Min;
            XYZ localMax = sectionBox.Max;
            // All eight corners are transformed because a rotated box's world extremes can come
            // from any corner; transforming only Min and Max would miss them. A box turned 45
            // degrees about Z, for example, spans more world X than its local width.
            List<XYZ> localCorners = new List<XYZ>();
            localCorners.Add(new XYZ(localMin.X, localMin.Y, localMin.Z));
            localCorners.Add(new XYZ(localMin.X, localMin.Y, localMax.Z));
            localCorners.Add(new XYZ(localMin.X, localMax.Y, localMin.Z));
            localCorners.Add(new XYZ(localMin.X, localMax.Y, localMax.Z));
            localCorners.Add(new XYZ(localMax.X, localMin.Y, localMin.Z));
            localCorners.Add(new XYZ(localMax.X, localMin.Y, localMax.Z));
            localCorners.Add(new XYZ(localMax.X, localMax.Y, localMin.Z));
            localCorners.Add(new XYZ(localMax.X, localMax.Y, localMax.Z));

            double minX = double.MaxValue;
            double minY = double.MaxValue;
            double minZ = double.MaxValue;
            double maxX = double.MinValue;
            double maxY = double.MinValue;
            double maxZ = double.MinValue;

            foreach (XYZ localCorner in localCorners)
            {
                XYZ worldCorner = boxTransform.OfPoint(localCorner);
                minX = Math.Min(minX, worldCorner.X);
                minY = Math.Min(minY, worldCorner.Y);
                minZ = Math.Min(minZ, worldCorner.Z);
                maxX = Math.Max(maxX, worldCorner.X);
                maxY = Math.Max(maxY, worldCorner.Y);
                maxZ = Math.Max(maxZ, worldCorner.Z);
            }

            // Any non-finite component rejects the result rather than passing a broken rectangle
            // to the zoom code.
            if (double.IsNaN(minX) || double.IsInfinity(minX) ||
                double.IsNaN(minY) || double.IsInfinity(minY) ||
                double.IsNaN(minZ) || double.IsInfinity(minZ) ||
                double.IsNaN(maxX) || double.IsInfinity(maxX) ||
                double.IsNaN(maxY) || double.IsInfinity(maxY) ||
                double.IsNaN(maxZ) || double.IsInfinity(maxZ))
            {
                return false;
            }

            minPoint = new XYZ(minX, minY, minZ);
            maxPoint = new XYZ(maxX, maxY, maxZ);
            return true;
        }

        /// <summary>
        /// Safely divides two doubles.
        /// </summary>
        private static double SafeDivide(double numerator, double denominator)
        {
            // Returns NaN for non-finite input or for a denominator within Epsilon of zero, so 5 /
            // 0 gives NaN, which FormatPercentage prints as n/a instead of Infinity.
            if (double.IsNaN(numerator) || double.IsInfinity(numerator) ||
                double.IsNaN(denominator) || double.IsInfinity(denominator))
            {
                return double.NaN;
            }

            if (Math.Abs(denominator) <= Epsilon)
                return double.NaN;

            return numerator / denominator;
        }

        /// <summary>
        /// Formats ratio as percentage string.
        /// </summary>
        private static string FormatPercentage(double value)
        {
            if (double.IsNaN(value) || double.IsInfinity(value))
                return "n/a";

            // Ratio to percent with two decimals in invariant culture: 0.1234 prints as 12.34%.
            return $"{(value * 100.0).ToString("F2", CultureInfo.InvariantCulture)}%";
        }

        /// <summary>
        /// Computes center normalized into [0,1] x [0,1] of bounding box.
        /// </summary>
        private static XYZ GetNormalizedCenterInBounds(XYZ centerPoint, XYZ boundsMin, XYZ boundsMax)
        {
            if (centerPoint == null || boundsMin == null || boundsMax == null)
                return null;

            // Position of the center inside the bounds as fractions of width and height: x 15 in
            // bounds 10..30 gives 0.25. Zero-width bounds give NaN through SafeDivide, and Z is
            // always 0.
            double boundsWidth = Math.Abs(boundsMax.X - boundsMin.X);
            double boundsHeight = Math.Abs(boundsMax.Y - boundsMin.Y);

            double normalizedX = SafeDivide(centerPoint.X - boundsMin.X, boundsWidth);
            double normalizedY = SafeDivide(centerPoint.Y - boundsMin.Y, boundsHeight);

            return new XYZ(normalizedX, normalizedY, 0.0);
        }

        /// <summary>
        /// Formats normalized point as fixed-point pair for diagnostics.
        /// </summary>
        private static string FormatNormalizedCenter(XYZ normalizedCenter)
        {
            if (normalizedCenter == null ||
                double.IsNaN(normalizedCenter.X) || double.IsInfinity(normalizedCenter.X) ||
                double.IsNaN(normalizedCenter.Y) || double.IsInfinity(normalizedCenter.Y))
            {
                return "(n/a, n/a)";
            }

            return $"({normalizedCenter.X.ToString("F4", CultureInfo.InvariantCulture)}, {normalizedCenter.Y.ToString("F4", CultureInfo.InvariantCulture)})";
        }

        /// <summary>
        /// Detects whether the left or middle mouse button is currently held down.
        /// Used to gate 3D sync while pan/orbit is in progress so the operation
        /// stays responsive instead of constantly snapping and re-aligning the 3D view.
        /// </summary>
        private static bool IsNavigationMouseButtonDown()
        {
            try
            {
                // Reads the global button state through Windows Forms at this idle moment, so a
                // press held in the Revit canvas is seen without any mouse event handler.
                MouseButtons navigationButtons = MouseButtons.Left | MouseButtons.Middle;
                return (Control.MouseButtons & navigationButtons) != 0;
            }
            catch
            {
                // Any failure reads as no button held, so an exception here cannot keep a deferred
                // sync waiting.
                return false;
            }
        }

        /// <summary>
        /// Builds an orthogonal up direction for the provided forward vector.
        /// </summary>
        private static XYZ BuildOrthogonalUpDirection(XYZ forwardDirection)
        {
            // Forward is normalized again here so a raw input still yields a unit result.
            XYZ forward = NormalizeOrFallback(forwardDirection, new XYZ(0.5, 0.5, -0.70710678118));
            XYZ worldUp = new XYZ(0.0, 0.0, 1.0);

            // right = normalize(forward x worldUp), up = normalize(right x forward)
            XYZ right = NormalizeOrFallback(forward.CrossProduct(worldUp), new XYZ(1.0, 0.0, 0.0));
            // Forward straight down (0,0,-1) makes forward x worldUp zero, so right falls back to
            // (1,0,0) and up becomes (0,1,0). For the fallback forward (0.5,0.5,-0.7071), right is
            // (0.7071,-0.7071,0) and up is (0.5,0.5,0.7071).
            XYZ up = NormalizeOrFallback(right.CrossProduct(forward), worldUp);
            return up;
        }

        /// <summary>
        /// Rebuilds up vector to remain orthogonal to the locked forward vector.
        /// </summary>
        private static XYZ BuildLockedUpDirection(XYZ sourceUpDirection, XYZ forwardDirection)
        {
            XYZ forward = NormalizeOrFallback(forwardDirection, new XYZ(0.5, 0.5, -0.70710678118));
            XYZ sourceUp = NormalizeOrFallback(sourceUpDirection, new XYZ(0.0, 0.0, 1.0));

            // Nearly parallel vectors (|dot| over 0.999) leave no stable perpendicular part to
            // keep, so a fresh up is derived from world Z instead.
            if (Math.Abs(sourceUp.DotProduct(forward)) > 0.999)
                return BuildOrthogonalUpDirection(forward);

            // Removes the forward component from the source up and normalizes. Up (0,0,1) with
            // forward (0.5,0.5,-0.7071) has dot -0.7071, leaving (0.3536,0.3536,0.5), which
            // normalizes to (0.5,0.5,0.7071).
            return NormalizeOrFallback(sourceUp - forward.Multiply(sourceUp.DotProduct(forward)),
                                      BuildOrthogonalUpDirection(forward));
        }

        /// <summary>
        /// Gets non-topography model bounds visible in the given view.
        /// </summary>
        private static bool TryGetVisibleModelBoundsWithoutTopography(View targetView, out XYZ minPoint, out XYZ maxPoint)
        {
            // Called only from diagnostic branches of IdlingWorker, so this full scan of the
            // view's elements runs only when debug logging is on. Outputs stay null when false is
            // returned.
            minPoint = null;
            maxPoint = null;

            if (targetView == null || targetView.Document == null)
                return false;

            FilteredElementCollector visibleElementCollector;
            try
            {
                // A collector built with the view id returns only elements visible in that view,
                // and element types are excluded. Construction errors are traced and reported as
                // no bounds.
                visibleElementCollector = new FilteredElementCollector(targetView.Document, targetView.Id)
                                          .WhereElementIsNotElementType();
            }
            catch (Exception exc)
            {
                TraceSync($"Unable to collect visible elements for {FormatViewIdentity(targetView)} while excluding topography: {exc.Message}");
                return false;
            }

            // The skip counters feed only the trace messages; the bounds depend solely on elements
            // that pass every filter.
            bool hasNonTopographyBounds = false;
            int consideredElementCount = 0;
            int skippedTopographyCount = 0;
            int skippedNoBoundsCount = 0;
            int skippedNonModelCategoryCount = 0;
            double minX = double.MaxValue;
            double minY = double.MaxValue;
            double minZ = double.MaxValue;
            double maxX = double.MinValue;
            double maxY = double.MinValue;
            double maxZ = double.MinValue;

            foreach (Element visibleElement in visibleElementCollector)
            {
                if (visibleElement == null)
                    continue;

                Category category = visibleElement.Category;
                // Elements without a category cannot be classified and are counted with the
                // no-bounds skips.
                if (category == null)
                {
                    skippedNoBoundsCount++;
                    continue;
                }

                // Only model categories contribute; annotation and other category types are
                // counted and skipped.
                if (category.CategoryType != CategoryType.Model)
                {
                    skippedNonModelCategoryCount++;
                    continue;
                }

                // Categories that GeometryUtils.CategoryLooksLikeTopography accepts are left out
                // so terrain does not widen the bounds.
                if (GeometryUtils.CategoryLooksLikeTopography(category))
                {
                    skippedTopographyCount++;
                    continue;
                }

                // Link instances are skipped and counted with the non-model skips.
                if (visibleElement is RevitLinkInstance)
                {
                    skippedNonModelCategoryCount++;
                    continue;
                }

                // The view-specific box is tried first and the model-wide box second; elements
                // with neither are counted as having no bounds.
                BoundingBoxXYZ elementBox = visibleElement.get_BoundingBox(targetView);
                if (elementBox == null)
                    elementBox = visibleElement.get_BoundingBox(null);

                if (elementBox == null || elementBox.Min == null || elementBox.Max == null)
                {
                    skippedNoBoundsCount++;
                    continue;
                }

                // Boxes flagged by BoundingBoxIsOutlier are excluded and counted with the
                // topography skips.
                if (elementBox.BoundingBoxIsOutlier())
                {
                    skippedTopographyCount++;
                    continue;
                }

                consideredElementCount++;
                hasNonTopographyBounds = true;

                minX = Math.Min(minX, elementBox.Min.X);
                minY = Math.Min(minY, elementBox.Min.Y);
                minZ = Math.Min(minZ, elementBox.Min.Z);
                maxX = Math.Max(maxX, elementBox.Max.X);
                maxY = Math.Max(maxY, elementBox.Max.Y);
                maxZ = Math.Max(maxZ, elementBox.Max.Z);
            }

            // With no contributing element the outputs stay null and false is returned, so callers
            // report no baseline instead of using the initial MaxValue/MinValue sentinels.
            if (!hasNonTopographyBounds)
            {
                TraceSync($"No non-topography bounds found for {FormatViewIdentity(targetView)}. " +
                          $"SkippedTopography={skippedTopographyCount}, " +
                          $"SkippedNonModel={skippedNonModelCategoryCount}, " +
                          $"SkippedNoBounds={skippedNoBoundsCount}, " +
                          $"ConsideredElements={consideredElementCount}.");
                return false;
            }

            minPoint = new XYZ(minX, minY, minZ);
            maxPoint = new XYZ(maxX, maxY, maxZ);
            TraceSync($"Computed non-topography bounds for {FormatViewIdentity(targetView)} " +
                      $"Min={FormatPoint(minPoint)}, Max={FormatPoint(maxPoint)}, " +
                      $"SkippedTopography={skippedTopographyCount}, " +
                      $"SkippedNonModel={skippedNonModelCategoryCount}, " +
                      $"SkippedNoBounds={skippedNoBoundsCount}, " +
                      $"ConsideredElements={consideredElementCount}.");
            return true;
        }

        /// <summary>
        /// Gets or lazily creates the immutable-style camera lock for a target 3D view.
        /// Reuses the camera position across plan syncs so the 3D orientation stays fixed.
        /// </summary>
        private static PlanTo3DCameraLockState GetOrCreatePlanTo3DCameraLockState(
            View3D target3DView,
            IList<XYZ> current3DZoomCorners,
            IList<XYZ> currentPlanZoomCorners,
            double fallbackTopZ,
            double fallbackBottomZ,
            double planElevationBase,
            bool isLocked = false) 
        {
            if (target3DView == null)
                return null;

            // The lock uses the same integer key that the 3D-source invalidation removes; an id
            // that does not convert yields no lock, and the caller skips the target.
            int targetViewId = GetElementIdAsInt(target3DView.Id);
            if (targetViewId < 0)
                return null;

            PlanTo3DCameraLockState existingLock;
            if (_planTo3DCameraLockByViewId.TryGetValue(targetViewId, out existingLock))
            {
                // An existing lock keeps its eye height, directions, top Z and sizes. Only a floor
                // change of more than Epsilon rebases the plan center, the 3D center and the
                // bottom Z to the new level, so the pan delta restarts from zero at the current
                // plan center.
                double elevationDelta = planElevationBase - existingLock.LockedPlanElevationBase;
                if (Math.Abs(elevationDelta) > Epsilon)
                {
                    XYZ currentPlanCenter = GetZoomCenter(currentPlanZoomCorners, 0.0);

                    existingLock.LockedPlanElevationBase = planElevationBase;
                    existingLock.LockedPlanCenter = currentPlanCenter;
                    existingLock.Locked3DCenter = new XYZ(currentPlanCenter.X, currentPlanCenter.Y, planElevationBase);
                    existingLock.LockedBottomZ = planElevationBase;

                    TraceSync($"Floor level changed for {FormatViewIdentity(target3DView)}: " +
                              $"ElevationDelta={elevationDelta:F4}, NewFloor={planElevationBase:F4}, " +
                              $"NewBottomZ={existingLock.LockedBottomZ:F4}, TopZ={existingLock.LockedTopZ:F4} (unchanged), " +
                              $"EyeZ={existingLock.LockedEyeZ:F4} (unchanged)");
                }

                TraceSync($"Reusing camera lock for {FormatViewIdentity(target3DView)} " +
                          $"PlanCenter={FormatPoint(existingLock.LockedPlanCenter)}, " +
                          $"PlanSize=({existingLock.LockedPlanWidth:F4}, {existingLock.LockedPlanHeight:F4}), " +
                          $"3DCenter={FormatPoint(existingLock.Locked3DCenter)}, " +
                          $"3DHalfSize=({existingLock.Locked3DHalfWidth:F4}, {existingLock.Locked3DHalfHeight:F4}), " +
                          $"EyeZ={existingLock.LockedEyeZ:F4}, Vertical=({existingLock.LockedBottomZ:F4}, {existingLock.LockedTopZ:F4})");
                return existingLock;
            }

            // First sync for this target: camera directions come from the target 3D view's current
            // orientation, and no lock is made if it has none.
            ViewOrientation3D sourceOrientation = target3DView.GetOrientation();
            if (sourceOrientation == null)
                return null;

            double topZ = fallbackTopZ;
            double bottomZ = fallbackBottomZ;

            XYZ lockedForward = BuildLockedForwardDirection(sourceOrientation.ForwardDirection);
            XYZ lockedUp = BuildLockedUpDirection(sourceOrientation.UpDirection, lockedForward);
            TraceSync($"Camera lock directions for {FormatViewIdentity(target3DView)}: " +
                      $"SourceForward={FormatPoint(sourceOrientation.ForwardDirection)} => LockedForward={FormatPoint(lockedForward)}, " +
                      $"SourceUp={FormatPoint(sourceOrientation.UpDirection)} => LockedUp={FormatPoint(lockedUp)}");

            // The current plan rectangle becomes the baseline against which every later pan and
            // zoom of this target is measured.
            XYZ lockedPlanCenter = GetZoomCenter(currentPlanZoomCorners, 0.0);
            double lockedPlanWidth = GetZoomWidth(currentPlanZoomCorners);
            double lockedPlanHeight = GetZoomHeight(currentPlanZoomCorners);

            // A zero-size plan rectangle is stored as 1.0 so the stored size is never zero.
            if (lockedPlanWidth < Epsilon)
                lockedPlanWidth = 1.0;
            if (lockedPlanHeight < Epsilon)
                lockedPlanHeight = 1.0;

            // The larger plan side serves as a rough height, and the top is raised to floor plus
            // that amount when the fallback is lower. Floor 10, plan 40 by 30 and fallback top 20
            // give an estimate of 40 and a top of 50.
            double buildingHeightEstimate = Math.Max(lockedPlanWidth, lockedPlanHeight);
            if (planElevationBase + buildingHeightEstimate > topZ)
                topZ = planElevationBase + buildingHeightEstimate;

            TraceSync($"Plan reference for {FormatViewIdentity(target3DView)}: " +
                      $"PlanCorners={FormatRectangle(currentPlanZoomCorners)}, " +
                      $"PlanCenter={FormatPoint(lockedPlanCenter)}, PlanWidth={lockedPlanWidth:F4}, PlanHeight={lockedPlanHeight:F4}, " +
                      $"BuildingHeightEstimate={buildingHeightEstimate:F4}, ZRange=({bottomZ:F4}, {topZ:F4}).");

            // The target's existing 3D center appears only in traces; the lock is centered on the
            // plan instead.
            XYZ currentCenter = GetZoomCenter(current3DZoomCorners, sourceOrientation.EyePosition.Z);
            // The 3D look-at center starts at the plan center at floor elevation, and the 3D
            // extent starts equal to the plan extent, which makes the first zoom ratio 1.0.
            XYZ lockedCenter = new XYZ(lockedPlanCenter.X, lockedPlanCenter.Y, planElevationBase);

            double locked3DWidth = lockedPlanWidth;
            double locked3DHeight = lockedPlanHeight;

            TraceSync($"3D reference for {FormatViewIdentity(target3DView)}: " +
                      $"EyeZ={sourceOrientation.EyePosition.Z:F4}, Existing3DCenter={FormatPoint(currentCenter)}, " +
                      $"Locked3DCenter={FormatPoint(lockedCenter)}, " +
                      $"Initial3DWidth={locked3DWidth:F4}, Initial3DHeight={locked3DHeight:F4}");

            if (isLocked)
            {
                locked3DWidth = lockedPlanWidth;
                locked3DHeight = lockedPlanHeight;
                TraceSync($"Locked-view initialization for {FormatViewIdentity(target3DView)}: " +
                          $"3D extents calibrated to plan dimensions " +
                          $"Width={locked3DWidth:F4}, Height={locked3DHeight:F4}.");
            }

            if (locked3DWidth < Epsilon)
                locked3DWidth = 2.0;

            if (locked3DHeight < Epsilon)
                locked3DHeight = 2.0;

            // Sizes are stored as halves because the sync builds its rectangle as center plus and
            // minus half extents.
            PlanTo3DCameraLockState newLock = new PlanTo3DCameraLockState
            {
                LockedEyeZ = sourceOrientation.EyePosition.Z,
                LockedTopZ = topZ,
                LockedBottomZ = bottomZ,
                LockedForwardDirection = lockedForward,
                LockedUpDirection = lockedUp,
                LockedPlanCenter = lockedPlanCenter,
                LockedPlanWidth = lockedPlanWidth,
                LockedPlanHeight = lockedPlanHeight,
                Locked3DCenter = lockedCenter,
                Locked3DHalfWidth = locked3DWidth / 2.0,
                Locked3DHalfHeight = locked3DHeight / 2.0,
                LockedPlanElevationBase = planElevationBase
            };

            // Stored so later calls for this view return the same lock until it is removed or
            // reset.
            _planTo3DCameraLockByViewId[targetViewId] = newLock;
            TraceSync($"Initialized camera lock for view '{target3DView.Name}' ({targetViewId}) " +
                      $"EyeZ={newLock.LockedEyeZ:F4}, TopZ={newLock.LockedTopZ:F4}, BottomZ={newLock.LockedBottomZ:F4}, " +
                      $"Forward={FormatPoint(newLock.LockedForwardDirection)}, Up={FormatPoint(newLock.LockedUpDirection)}, " +
                      $"PlanCenter={FormatPoint(newLock.LockedPlanCenter)}, PlanSize=({newLock.LockedPlanWidth:F4}, {newLock.LockedPlanHeight:F4}), " +
                      $"3DCenter={FormatPoint(newLock.Locked3DCenter)}, Existing3DCenter={FormatPoint(currentCenter)}, " +
                      $"3DHalfSize=({newLock.Locked3DHalfWidth:F4}, {newLock.Locked3DHalfHeight:F4})");
            return newLock;
        }

        /// <summary>
        /// Applies the locked 3D camera (eye-position + orientation) to the target view
        /// so it looks at (lookAtX, lookAtY, lookAtZ) using the locked forward direction and up.
        /// </summary>
        private static void ApplyPlanTo3DCameraLock(View3D target3DView, PlanTo3DCameraLockState lockState,
                                                    double lookAtX, double lookAtY, double lookAtZ)
        {
            if (target3DView == null || lockState == null)
                return;

            try
            {
                // The eye keeps its locked height and slides along the forward ray; dEye is the
                // distance along forward from eye height to look-at height. Eye Z 50, look-at Z 10
                // and forward Z -0.7071 give dEye 56.57, so the eye sits 28.28 back in X and Y and
                // its ray passes through the look-at point.
                double dEye = 0;
                // Back the eye up along the locked forward direction to look *forward* at the lookAt point
                if (Math.Abs(lockState.LockedForwardDirection.Z) > Epsilon)
                {
                    dEye = (lookAtZ - lockState.LockedEyeZ) / lockState.LockedForwardDirection.Z;
                }
                else
                {
                    // A horizontal forward can never reach another height, so the eye is backed
                    // off a fixed 100 units along forward instead.
                    dEye = 100.0;
                }

                dEye = Math.Abs(dEye); // Ensure positive distance

                double newEyeX = lookAtX - dEye * lockState.LockedForwardDirection.X;
                double newEyeY = lookAtY - dEye * lockState.LockedForwardDirection.Y;
                double newEyeZ = lockState.LockedEyeZ;

                // Up and forward come from the lock, where up was made orthogonal to forward as
                // this constructor expects; only the eye position changes between calls.
                ViewOrientation3D newOrientation = new ViewOrientation3D(
                    new XYZ(newEyeX, newEyeY, newEyeZ),
                    lockState.LockedUpDirection,
                    lockState.LockedForwardDirection);

                TraceSync($"Applying camera lock to {FormatViewIdentity(target3DView)}: " +
                          $"LookAt=({lookAtX:F2}, {lookAtY:F2}, {lookAtZ:F2}) t={dEye:F2} " +
                          $"Eye=({newEyeX:F2}, {newEyeY:F2}, {newEyeZ:F2}) " +
                          $"Forward={FormatPoint(lockState.LockedForwardDirection)}");

                // A view's orientation is changed only inside a transaction.
                using (Transaction t = new Transaction(target3DView.Document, "ViewSync: Sync 3D Camera"))
                {
                    t.Start();
                    target3DView.SetOrientation(newOrientation);
                    t.Commit();
                }
                TraceSync($"Applied camera lock to {FormatViewIdentity(target3DView)}: " +
                          $"NewOrientation={FormatOrientation(newOrientation)}");
            }
            catch (Exception exc)
            {
                // Failures are only traced, so a target that rejects the orientation keeps its
                // previous camera and the sync goes on.
                TraceSync($"Failed to apply camera lock to {FormatViewIdentity(target3DView)}: " +
                          $"[{exc.GetType().Name}] {exc.Message}");
            }
        }

        /// <summary>
        /// Resets per-session sync state so the worker starts fresh on next idle cycle.
        /// </summary>
        public static void ResetSyncState()
        {
            // Clears all worker-owned trackers and the shared LastActivePlanViewId. With
            // _lastActiveViewId back at -1, the next idle cycle is treated as an active-view
            // change and only records a baseline.
            _planTo3DCameraLockByViewId.Clear();
            _lastActiveViewId = -1;
            _pendingSyncRequest = false;
            _lastCornerChangeTime = DateTime.MinValue;
            _pendingLiveTabCaptionRefreshQueue.Clear();
            _pendingLiveTabCaptionRefreshSet.Clear();
            _pendingLiveTabCaptionRestoreViewId = ElementId.InvalidElementId;
            ViewSync.LastActivePlanViewId = ElementId.InvalidElementId;

            // Clear cached zoom corners so the next iteration captures a fresh baseline.
            // Otherwise the worker uses stale corners and may fire a bogus pan-detected sync
            // immediately after a reset.
            if (ViewSync.LastPlanZoomCorners == null || ViewSync.LastPlanZoomCorners.Count < 2)
            {
                ViewSync.LastPlanZoomCorners = new List<XYZ>();
                ViewSync.LastPlanZoomCorners.Add(new XYZ(0, 0, 0));
                ViewSync.LastPlanZoomCorners.Add(new XYZ(0, 0, 0));
            }
            else
            {
                ViewSync.LastPlanZoomCorners[0] = new XYZ(0, 0, 0);
                ViewSync.LastPlanZoomCorners[1] = new XYZ(0, 0, 0);
            }

            TraceSync("Sync state reset: camera locks cleared, view tracking reset.");
        }

        /// <summary>
        /// Queues a caption-only redraw by temporarily activating and then restoring an open inactive view.
        /// </summary>
        public static void QueueLiveViewTabCaptionRefresh(UIDocument uidoc, ElementId viewId)
        {
            // Only a real, non-template view that is open in the UI and not already active is
            // queued; anything else is ignored without a log entry.
            if (uidoc == null || uidoc.Document == null)
                return;
            if (viewId == null || viewId == ElementId.InvalidElementId)
                return;

            View targetView = uidoc.Document.GetElement(viewId) as View;
            if (targetView == null || targetView.IsTemplate)
                return;

            bool isOpenInUi = uidoc.GetOpenUIViews().Any(uiView => uiView.ViewId == viewId);
            if (!isOpenInUi)
                return;

            View activeView = uidoc.ActiveView;
            if (activeView != null && activeView.Id == viewId)
                return;

            // A view already waiting is not added again, so repeated calls for one view cost a
            // single activation.
            string viewIdKey = viewId.ToString();
            if (!_pendingLiveTabCaptionRefreshSet.Add(viewIdKey))
                return;

            _pendingLiveTabCaptionRefreshQueue.Enqueue(viewId);

            // The restore target is captured only while none is pending, so queuing more views
            // before the queue drains keeps the original view as the one to return to.
            if (_pendingLiveTabCaptionRestoreViewId == ElementId.InvalidElementId &&
                activeView != null &&
                activeView.Id != ElementId.InvalidElementId)
            {
                _pendingLiveTabCaptionRestoreViewId = activeView.Id;
            }

            ViewSyncLog.Info($"[ViewSync][Worker] Queued live-tab caption refresh for '{targetView.Name}' (Id={viewId}).");
        }

        /// <summary>
        /// Executes one queued background caption refresh. Should be called from idle worker context only.
        /// </summary>
        private static bool TryRunPendingLiveTabCaptionRefresh(UIApplication uiApp)
        {
            // Each call makes at most one view request and returns true when it did, letting
            // IdlingWorker end the cycle. A queue of A and B with restore view R runs as: activate
            // A, activate B, return to R, then false.
            UIDocument uidoc = uiApp?.ActiveUIDocument;
            if (uidoc == null || uidoc.Document == null)
                return false;

            while (_pendingLiveTabCaptionRefreshQueue.Count > 0)
            {
                ElementId nextViewId = _pendingLiveTabCaptionRefreshQueue.Dequeue();
                // The set entry is removed before the checks below, so a view dropped here can be
                // queued again later.
                _pendingLiveTabCaptionRefreshSet.Remove(nextViewId?.ToString());

                if (nextViewId == null || nextViewId == ElementId.InvalidElementId)
                    continue;

                // Views that were deleted, became templates, were closed or became active since
                // queuing are dropped without using up the cycle.
                View nextView = uidoc.Document.GetElement(nextViewId) as View;
                if (nextView == null || nextView.IsTemplate)
                    continue;

                bool isOpenInUi = uidoc.GetOpenUIViews().Any(uiView => uiView.ViewId == nextViewId);
                if (!isOpenInUi)
                    continue;

                View currentView = uidoc.ActiveView;
                if (currentView != null && currentView.Id == nextViewId)
                    continue;

                try
                {
                    uidoc.RequestViewChange(nextView);
                    ViewSyncLog.Info($"[ViewSync][Worker] Refreshing live-tab caption by activating '{nextView.Name}' (Id={nextViewId}).");
                    return true;
                }
                catch (Exception exc)
                {
                    // A failed activation is logged and the loop moves on to the next queued view
                    // in the same call.
                    ViewSyncLog.Info($"[ViewSync][Worker] Failed live-tab caption refresh activation for Id={nextViewId}: {exc.Message}");
                }
            }

            // The restore id is cleared before the attempt, so a failed or unnecessary restore is
            // never retried.
            if (_pendingLiveTabCaptionRestoreViewId != null &&
                _pendingLiveTabCaptionRestoreViewId != ElementId.InvalidElementId)
            {
                ElementId restoreViewId = _pendingLiveTabCaptionRestoreViewId;
                _pendingLiveTabCaptionRestoreViewId = ElementId.InvalidElementId;

                View restoreView = uidoc.Document.GetElement(restoreViewId) as View;
                View currentView = uidoc.ActiveView;
                // No request is made when the restore view is already active or is no longer a
                // usable view.
                if (restoreView != null && !restoreView.IsTemplate &&
                    currentView != null && currentView.Id != restoreViewId)
                {
                    try
                    {
                        uidoc.RequestViewChange(restoreView);
                        ViewSyncLog.Info($"[ViewSync][Worker] Restored view after live-tab caption refresh to '{restoreView.Name}' (Id={restoreViewId}).");
                        return true;
                    }
                    catch (Exception exc)
                    {
                        ViewSyncLog.Info($"[ViewSync][Worker] Failed restoring view after live-tab caption refresh for Id={restoreViewId}: {exc.Message}");
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Executes one queued phase of live 2D startup work.
        /// This intentionally runs on the Revit Idling pump instead of inside
        /// the module Execute, which avoids modal document-change warnings.
        /// </summary>
        private static bool TryRunPendingLive2DStartup(UIApplication uiApp)
        {
            // A small state machine advanced one phase per idle call. It goes from NorthSouth to
            // EastWest when that section must be recreated, otherwise straight to Finalize, then
            // resets. Every return of true ends the idling cycle.
            if (ViewSync.PendingLive2DStartup == ViewSync.Live2DStartupPhase.None)
                return false;

            // Without an active document the phase is kept and true is still returned, so the rest
            // of the cycle waits until a document is available.
            if (uiApp?.ActiveUIDocument == null || uiApp.ActiveUIDocument.Document == null)
                return true;

            UIDocument uidoc = uiApp.ActiveUIDocument;
            Document doc = uidoc.Document;

            try
            {
                if (ViewSync.PendingLive2DStartup == ViewSync.Live2DStartupPhase.CreateOrActivateNorthSouth)
                {
                    // The section is created only when a recreate was requested; otherwise the
                    // existing section is kept and the skip is logged.
                    if (ViewSync.PendingLive2DForceRecreateNS)
                    {
                        RunPendingLive2DCreateStep(
                            uidoc,
                            doc,
                            LiveSectionViewService.Live2DSectionKind.NorthSouth,
                            ViewSync.PendingLive2DNSTemplate,
                            ViewSync.PendingLive2DPlanTopZ,
                            ViewSync.PendingLive2DPlanBottomZ,
                            forceRecreate: true);
                    }
                    else
                    {
                        ViewSyncLog.Info("[ViewSync][Worker][Pending2D][NS] Skipped create phase; section already exists.");
                    }

                    // The east-west creation phase is skipped entirely when no recreate was
                    // requested for it.
                    ViewSync.PendingLive2DStartup = ViewSync.PendingLive2DForceRecreateEW
                        ? ViewSync.Live2DStartupPhase.CreateOrActivateEastWest
                        : ViewSync.Live2DStartupPhase.Finalize;
                    return true;
                }

                if (ViewSync.PendingLive2DStartup == ViewSync.Live2DStartupPhase.CreateOrActivateEastWest)
                {
                    if (ViewSync.PendingLive2DForceRecreateEW)
                    {
                        RunPendingLive2DCreateStep(
                            uidoc,
                            doc,
                            LiveSectionViewService.Live2DSectionKind.EastWest,
                            ViewSync.PendingLive2DEWTemplate,
                            ViewSync.PendingLive2DPlanTopZ,
                            ViewSync.PendingLive2DPlanBottomZ,
                            forceRecreate: true);
                    }
                    else
                    {
                        ViewSyncLog.Info("[ViewSync][Worker][Pending2D][EW] Skipped create phase; section already exists.");
                    }

                    ViewSync.PendingLive2DStartup = ViewSync.Live2DStartupPhase.Finalize;
                    return true;
                }

                if (ViewSync.PendingLive2DStartup == ViewSync.Live2DStartupPhase.Finalize)
                {
                    // Finalize applies the section overrides to plan views and schedules a return
                    // to the plan the startup began from. It then turns on CmdLiveSync and raises
                    // the sync event once, if none is pending and views are being arranged.
                    ApplyLive2DOverrides(doc);

                    if (ViewSync.PendingLive2DOriginPlanViewId != null &&
                        ViewSync.PendingLive2DOriginPlanViewId != ElementId.InvalidElementId)
                    {
                        ViewSync.PendingRestoreViewId = ViewSync.PendingLive2DOriginPlanViewId;
                    }

                    // CmdLiveSync lets the idling handler raise live section work even when the
                    // active view is not a plan.
                    ViewSync.CmdLiveSync = true;

                    if (!ViewSync.SyncEvent.IsPending && ViewSync.ArrangeViews)
                        ViewSync.SyncEvent.Raise();

                    ViewSyncLog.Info($"[ViewSync][Worker] Completed phased live 2D startup. " +
                                     $"NS='{ViewSync.Live2DNSName}' EW='{ViewSync.Live2DEWName}' " +
                                     $"PendingRestore={ViewSync.PendingRestoreViewId}");
                    ViewSync.ResetPendingLive2DStartup();
                    return true;
                }

                // An unrecognized phase value clears the pending startup rather than stalling
                // every idle cycle.
                ViewSync.ResetPendingLive2DStartup();
                return true;
            }
            catch (Exception exc)
            {
                // A failing phase is logged with its name and the whole startup is cleared, so the
                // same exception does not repeat on every idle cycle.
                ViewSyncLog.Info($"[ViewSync][Worker] Phased live 2D startup failed at step {ViewSync.PendingLive2DStartup}: {exc.Message}");
                ViewSync.ResetPendingLive2DStartup();
                return true;
            }
        }

        private static void ApplyLive2DOverrides(Document doc)
        {
            // Overrides change the document and so need their own transaction; if it cannot start,
            // nothing is applied.
            using (Transaction t = new Transaction(doc, "ViewSync: Apply 2D Section Overrides"))
            {
                if (t.Start() != TransactionStatus.Started)
                    return;

                LiveSectionViewService.ApplyLiveSectionOverridesInAllPlanViews(
                    doc,
                    ViewSync.Live2DSectionColorArgb,
                    ViewSync.Live2DSectionLineWeight);

                t.Commit();
            }
        }
        private static void RunPendingLive2DCreateStep(UIDocument uidoc,
                                                       Document doc,
                                                       LiveSectionViewService.Live2DSectionKind sectionKind,
                                                       string templateName,
                                                       double planTopZ,
                                                       double planBottomZ,
                                                       bool forceRecreate)
        {
            string sectionLabel = sectionKind == LiveSectionViewService.Live2DSectionKind.NorthSouth ? "NS" : "EW";
            string transactionName = "ViewSync: Create Live 2D " + sectionLabel + " Section";
            ViewSection createdSection = null;

            // The plan the startup began from is preferred for resolving the section's plan
            // context name; the active view is used when none was recorded.
            View planReferenceView = null;
            if (ViewSync.PendingLive2DOriginPlanViewId != null &&
                ViewSync.PendingLive2DOriginPlanViewId != ElementId.InvalidElementId)
            {
                planReferenceView = doc.GetElement(ViewSync.PendingLive2DOriginPlanViewId) as View;
            }

            string planContextViewName = LiveSectionViewService.ResolvePlanContextViewName(doc, planReferenceView ?? uidoc?.ActiveView);

            using (Transaction t = new Transaction(doc, transactionName))
            {
                if (t.Start() != TransactionStatus.Started)
                {
                    ViewSyncLog.Info($"[ViewSync][Worker][Pending2D][{sectionLabel}] Could not start transaction.");
                    return;
                }

                // Deleting the old section and creating the new one share one transaction, so they
                // commit together.
                if (forceRecreate)
                    LiveSectionViewService.DeleteLive2DSection(doc, sectionKind);

                createdSection = LiveSectionViewService.EnsureLive2DSectionExists(doc, sectionKind, templateName, planTopZ, planBottomZ, planContextViewName);
                t.Commit();
            }

            // The document is regenerated after the commit and before the new section is
            // activated.
            TryRegenerateAfterLive2DStep(doc, $"[ViewSync][Worker][Pending2D][{sectionLabel}]");

            // With no section there is nothing to activate and no name to record for the finalize
            // log.
            if (createdSection == null)
            {
                ViewSyncLog.Info($"[ViewSync][Worker][Pending2D][{sectionLabel}] Section creation returned null.");
                return;
            }

            // Activation is attempted, and the name is recorded for the finalize log whether or
            // not it succeeds.
            TrySetActiveViewForPendingLive2D(uidoc, createdSection, $"[ViewSync][Worker][Pending2D][{sectionLabel}]");

            if (sectionKind == LiveSectionViewService.Live2DSectionKind.NorthSouth)
                ViewSync.Live2DNSName = createdSection.Name;
            else
                ViewSync.Live2DEWName = createdSection.Name;
        }

        private static void TryRegenerateAfterLive2DStep(Document doc, string context)
        {
            try
            {
                // Regeneration is first tried outside any transaction; only if that throws is it
                // repeated inside a short transaction, and a second failure is only logged.
                doc.Regenerate();
                return;
            }
            catch (Exception exc)
            {
                ViewSyncLog.Info(context + " Document regenerate failed outside transaction: " + exc.Message);
            }

            try
            {
                using (Transaction t = new Transaction(doc, "ViewSync: Regenerate Live 2D"))
                {
                    if (t.Start() != TransactionStatus.Started)
                        return;

                    doc.Regenerate();
                    t.Commit();
                    ViewSyncLog.Info(context + " Document regenerate succeeded inside fallback transaction.");
                }
            }
            catch (Exception exc)
            {
                ViewSyncLog.Info(context + " Document regenerate fallback failed: " + exc.Message);
            }
        }
        private static bool TrySetActiveViewForPendingLive2D(UIDocument uidoc, View view, string context)
        {
            if (uidoc == null || view == null)
                return false;

            try
            {
                // Direct assignment is tried first; if it throws, RequestViewChange is used, which
                // queues the switch instead of making it now.
                uidoc.ActiveView = view;
                ViewSyncLog.Info($"{context} ActiveView set to '{view.Name}' (Id={view.Id}).");
                return true;
            }
            catch (Exception exc1)
            {
                try
                {
                    uidoc.RequestViewChange(view);
                    ViewSyncLog.Info(context + " ActiveView fallback RequestViewChange succeeded for '" + view.Name + "'.");
                    return true;
                }
                catch (Exception exc2)
                {
                    ViewSyncLog.Info($"{context} ActiveView set failed for '{view.Name}'. " +
                              $"ActiveView error: {exc1.Message}. RequestViewChange error: {exc2.Message}");
                    return false;
                }
            }
        }

        /// <summary>
        /// The Idling event handler, used to invoke syncing of the open views.
        /// </summary>
        /// <param name="sender">The application that triggered the event.</param>
        /// <param name="e">The event arguments.</param>
        public static void IdlingWorker(object sender, Autodesk.Revit.UI.Events.IdlingEventArgs e)
        {
            // The debug flag is read once and reused for every diagnostic block of this cycle.
            bool isSyncDiagnosticsEnabled = IsSyncDiagnosticsEnabled();

            Autodesk.Revit.UI.UIApplication uiApp = sender as Autodesk.Revit.UI.UIApplication;

            // One-shot work runs before any sync in a fixed order: phased 2D startup, pending view
            // restore, caption refresh. Each one ends the cycle once it acts, so at most one view
            // change is requested per idle call.
            if (TryRunPendingLive2DStartup(uiApp))
                return;

            if (ViewSync.PendingRestoreViewId != null &&
                ViewSync.PendingRestoreViewId != ElementId.InvalidElementId)
            {
                if (uiApp?.ActiveUIDocument != null)
                {
                    // The id is cleared before the attempt, so a missing view or a failing request
                    // is not retried. When no view change is requested, the cycle continues into
                    // caption refresh and sync.
                    ElementId restoreId = ViewSync.PendingRestoreViewId;
                    ViewSync.PendingRestoreViewId = ElementId.InvalidElementId;
                    try
                    {
                        var restoreView = uiApp.ActiveUIDocument.Document.GetElement(restoreId) as View;
                        if (restoreView != null)
                        {
                            ViewSyncLog.Info($"[ViewSync][Worker] Restoring pending view '{restoreView.Name}' (Id={restoreId}).");
                            uiApp.ActiveUIDocument.RequestViewChange(restoreView);
                            return;
                        }
                    }
                    catch (Exception exc)
                    {
                        ViewSyncLog.Info($"[ViewSync][Worker] PendingRestoreViewId failed for Id={restoreId}: {exc.Message}");
                    }
                }
            }

            // A caption refresh request also ends the cycle before any sync work.
            if (TryRunPendingLiveTabCaptionRefresh(uiApp))
                return;

            if (!ViewSync.Syncing) // return if driver for the invoke is not ViewSync
                return;

            // With none of the sync or live modes on there is nothing to do; the Syncing flag
            // alone is not enough.
            if (!ViewSync.Syncing3DViews && !ViewSync.SyncingPlanViews && !ViewSync.SyncingElevationsWithPlan &&
                !ViewSync.SyncingElevationViews && !ViewSync.Syncing3DWithPlan &&
                !ViewSync.Live2DSection && !ViewSync.Live3DSectionBox)
            {
                return;
            }

            if (uiApp.ActiveUIDocument == null || uiApp.ActiveUIDocument.Document == null)
                return;

            if (uiApp.ActiveUIDocument.ActiveView == null)
                return;

            // Resolves the UI view for the active view among the open ones; without it no zoom
            // corners can be read.
            UIView activeUIView = uiApp.ActiveUIDocument.ActiveView.Id.GetActiveUIView(uiApp.ActiveUIDocument.GetOpenUIViews());
            if (activeUIView == null)
                return;

            // Sample current zoom corners for activity detection. Note that these can
            // be stale while the user is actively panning (Revit doesn't refresh them
            // mid-drag), which is why we capture a fresh baseline at the top of the
            // pan-debounce path below before sync runs.
            IList<XYZ> currentZoomCorners = activeUIView.GetZoomCorners();
            // Plan corners are cached every cycle, before motion handling, so LastPlanZoomCorners
            // follows the active plan even while a sync is deferred.
            UpdatePlanZoomCornerCache(uiApp.ActiveUIDocument.ActiveView, currentZoomCorners);

            // Keep a copy of the last known zoom corners before mutating trackers.
            IList<XYZ> previousZoomCorners = new List<XYZ> { ViewSync.OldZoomCorners[0], ViewSync.OldZoomCorners[1] };

            // The integer id detects view switches, and the plan check decides later whether the
            // active view may raise live section work.
            int currentActiveViewId = GetElementIdAsInt(uiApp.ActiveUIDocument.ActiveView.Id);
            bool isActivePlanSyncCandidate = uiApp.ActiveUIDocument.ActiveView.IsHandledPlanType();

            if (currentActiveViewId != _lastActiveViewId)
            {
                // Active view changed (e.g. user clicked into a different view): refresh trackers
                // so we do not fire bogus pan-detected syncs on the first idle cycle after switch.
                // A pan still settling in the previous view is dropped, or it would sync from this one.
                _lastActiveViewId = currentActiveViewId;
                _pendingSyncRequest = false;

                // Refresh the fixed guide crosshair as soon as a different plan becomes active.
                RefreshLive2DGuideCrosshairIfNeeded(
                    uiApp.ActiveUIDocument,
                    uiApp.ActiveUIDocument.ActiveView,
                    currentZoomCorners,
                    "active-view-changed");

                // Re-sample in case refresh adjusted baseline geometry.
                IList<XYZ> postRefreshCorners = CaptureActiveZoomCornersOrFallback(activeUIView, currentZoomCorners);
                // Corners are replaced only when the re-read differs, so the cache and baseline
                // hold the latest values.
                if (!currentZoomCorners.CornersMatch(postRefreshCorners))
                {
                    currentZoomCorners = postRefreshCorners;
                    UpdatePlanZoomCornerCache(uiApp.ActiveUIDocument.ActiveView, currentZoomCorners);

                    if (isSyncDiagnosticsEnabled)
                    {
                        TraceSync($"Post-refresh baseline adjustment detected for {FormatViewIdentity(uiApp.ActiveUIDocument.ActiveView)}. " +
                                  $"AdjustedRect={FormatRectangle(currentZoomCorners)}");
                    }
                }

                // OldZoomCorners now describes the new view, so the next cycle compares corners
                // within the same view rather than across views.
                ViewSync.OldZoomCorners[0] = currentZoomCorners[0];
                ViewSync.OldZoomCorners[1] = currentZoomCorners[1];
                TraceSync($"Active view changed to {FormatViewIdentity(uiApp.ActiveUIDocument.ActiveView)}; baseline updated, sync suppressed for this cycle.");
                return;
            }

            // Motion means the stored baseline differs from this cycle's corners, compared with
            // the CornersMatch extension.
            bool isMotionDetected = !ViewSync.OldZoomCorners.CornersMatch(currentZoomCorners);
            bool isForcedLive3DSync = ViewSync.PendingLive3DForceSync;
            // delay counts 500 ms steps: delay 4 gives 2000 ms, while delay 0 or 1 gives 0 or 500
            // ms, both raised to the 1000 ms minimum.
            double configuredSyncDelayMs = Math.Max(delay, 0) * 500.0;
            double panDebounceDelayMs = Math.Max(configuredSyncDelayMs, MinimumInteractionSettleMilliseconds);
            bool debounceEnabled = panDebounceDelayMs > 0.0;

            if (isForcedLive3DSync)
            {
                // First cycle after creating a live 3D section box should trust the
                // current zoom corners even if OldZoomCorners was seeded to zeros.
                ViewSync.PendingLive3DForceSync = false;
                // A forced sync drops any deferred request and falls through to the live-section
                // raise and the sync below in this same cycle, with no debounce.
                _pendingSyncRequest = false;
                _lastActiveViewId = currentActiveViewId;
                ViewSyncLog.Info("[ViewSync][Worker] Forced initial camera sync for live 3D section.");
            }
            else if (isMotionDetected)
            {
                // Re-evaluate active view geometry immediately before committing motion/sync logic
                // so transient UI pre-transition values do not drive source-plan guide sizing.
                RefreshLive2DGuideCrosshairIfNeeded(
                    uiApp.ActiveUIDocument,
                    uiApp.ActiveUIDocument.ActiveView,
                    currentZoomCorners,
                    "plan-pan-zoom");

                // The crosshair refresh may have changed the view, so corners are read again
                // before the baseline is advanced.
                IList<XYZ> postRefreshCorners = CaptureActiveZoomCornersOrFallback(activeUIView, currentZoomCorners);
                if (!currentZoomCorners.CornersMatch(postRefreshCorners))
                {
                    currentZoomCorners = postRefreshCorners;
                    UpdatePlanZoomCornerCache(uiApp.ActiveUIDocument.ActiveView, currentZoomCorners);

                    if (isSyncDiagnosticsEnabled)
                    {
                        TraceSync($"Post-refresh motion adjustment detected for {FormatViewIdentity(uiApp.ActiveUIDocument.ActiveView)}. " +
                                  $"AdjustedRect={FormatRectangle(currentZoomCorners)}");
                    }
                }

                // The comparison uses the snapshot taken before this cycle, not OldZoomCorners, so
                // a change that the re-read undoes is not counted as motion.
                bool isActualMotion = !previousZoomCorners.CornersMatch(currentZoomCorners);

                // The baseline is advanced whether or not the motion turns out to be real, so the
                // next cycle measures from these corners.
                ViewSync.OldZoomCorners[0] = currentZoomCorners[0];
                ViewSync.OldZoomCorners[1] = currentZoomCorners[1];
                _lastActiveViewId = currentActiveViewId;

                if (!isActualMotion)
                {
                    if (isSyncDiagnosticsEnabled)
                    {
                        TraceSync($"Motion ignored for {FormatViewIdentity(uiApp.ActiveUIDocument.ActiveView)} because post-refresh corners match the baseline.");
                    }

                    return;
                }

                if (debounceEnabled)
                {
                    // Camera motion detected. Update tracker and defer sync until the user stops moving
                    _pendingSyncRequest = true;
                    // Every new motion restarts the timer, so the deferred sync runs only after
                    // the corners have stayed still for the whole window.
                    _lastCornerChangeTime = DateTime.UtcNow;

                    if (isSyncDiagnosticsEnabled)
                    {
                        XYZ oldCenter = GetZoomCenter(previousZoomCorners, 0.0);
                        XYZ newCenter = GetZoomCenter(currentZoomCorners, 0.0);
                        TraceSync($"Motion detected for {FormatViewIdentity(uiApp.ActiveUIDocument.ActiveView)} — " +
                                  $"PrevRect={FormatRectangle(previousZoomCorners)} NewRect={FormatRectangle(currentZoomCorners)} " +
                                  $"PrevCenter={FormatPoint(oldCenter)} NewCenter={FormatPoint(newCenter)} " +
                                  $"CenterDelta=({(newCenter.X - oldCenter.X):F4}, {(newCenter.Y - oldCenter.Y):F4}) " +
                                  $"Debouncing for {panDebounceDelayMs:F0} ms (Configured={configuredSyncDelayMs:F0} ms, Minimum={MinimumInteractionSettleMilliseconds:F0} ms).");
                    }

                    return; // Skip sync for this cycle, deferred until motion stops
                }

                if (isSyncDiagnosticsEnabled)
                {
                    XYZ oldCenter = GetZoomCenter(previousZoomCorners, 0.0);
                    XYZ newCenter = GetZoomCenter(currentZoomCorners, 0.0);
                    TraceSync($"Sync cycle source={FormatViewIdentity(uiApp.ActiveUIDocument.ActiveView)} " +
                              $"ActiveRect={FormatRectangle(currentZoomCorners)} OpenUIViewCount={uiApp.ActiveUIDocument.GetOpenUIViews().Count} " +
                              $"Flags: Sync3DViews={ViewSync.Syncing3DViews}, SyncPlanViews={ViewSync.SyncingPlanViews}, " +
                              $"SyncElevWithPlan={ViewSync.SyncingElevationsWithPlan}, SyncElevationViews={ViewSync.SyncingElevationViews}, " +
                              $"Sync3DWithPlan={ViewSync.Syncing3DWithPlan}, Live2DSection={ViewSync.Live2DSection}, " +
                              $"Live3DSectionBox={ViewSync.Live3DSectionBox}, ArrangeViews={ViewSync.ArrangeViews}, " +
                              $"DoNotSyncViewsOnSheets={ViewSync.DoNotSyncViewsOnSheets}, MaintainPlanViewZValue={ViewSync.MaintainPlanViewZValue}, " +
                              $"DoNotChange3DVerticalExtents={ViewSync.DoNotChange3DVerticalExtents}");
                    TraceSync($"Source view pan/zoom detected for {FormatViewIdentity(uiApp.ActiveUIDocument.ActiveView)} " +
                              $"PrevRect={FormatRectangle(previousZoomCorners)} NewRect={FormatRectangle(currentZoomCorners)} " +
                              $"PrevCenter={FormatPoint(oldCenter)} NewCenter={FormatPoint(newCenter)} " +
                              $"CenterDelta=({(newCenter.X - oldCenter.X):F4}, {(newCenter.Y - oldCenter.Y):F4}, {(newCenter.Z - oldCenter.Z):F4}) " +
                              $"PrevSize=({GetZoomWidth(previousZoomCorners):F4}, {GetZoomHeight(previousZoomCorners):F4}) " +
                              $"NewSize=({GetZoomWidth(currentZoomCorners):F4}, {GetZoomHeight(currentZoomCorners):F4})");
                }
            }
            else if (debounceEnabled && _pendingSyncRequest)
            {
                // No new motion this cycle, but we have a pending sync request. Check if debounce period has elapsed.
                TimeSpan timeSinceLastChange = DateTime.UtcNow - _lastCornerChangeTime;
                double elapsedMs = timeSinceLastChange.TotalMilliseconds;
                // While a navigation button is held, the sync keeps waiting even past the window.
                // The timestamp is not renewed, so the sync runs on the first idle cycle after
                // release that sees no new motion.
                if (IsNavigationMouseButtonDown())
                {
                    if (isSyncDiagnosticsEnabled && elapsedMs >= panDebounceDelayMs)
                    {
                        TraceSync($"Debounce window elapsed ({panDebounceDelayMs:F0} ms) but deferred sync is waiting for mouse button release on {FormatViewIdentity(uiApp.ActiveUIDocument.ActiveView)}.");
                    }

                    _lastActiveViewId = currentActiveViewId;
                    return;
                }

                // With a 1000 ms window and motion at time 0, an idle cycle at 400 ms waits and
                // one at 1200 ms runs the sync.
                if (elapsedMs < panDebounceDelayMs)
                {
                    _lastActiveViewId = currentActiveViewId;
                    return; // Still within the debounce period, skip sync
                }

                // Debounce period has elapsed, proceed with sync
                _pendingSyncRequest = false;
                _lastActiveViewId = currentActiveViewId;

                if (isSyncDiagnosticsEnabled)
                {
                    TraceSync($"Debounce elapsed ({panDebounceDelayMs:F0} ms); running deferred sync for {FormatViewIdentity(uiApp.ActiveUIDocument.ActiveView)} " +
                              $"ActiveRect={FormatRectangle(currentZoomCorners)} OpenUIViewCount={uiApp.ActiveUIDocument.GetOpenUIViews().Count} " +
                              $"Live2DSection={ViewSync.Live2DSection}, Live3DSectionBox={ViewSync.Live3DSectionBox}.");
                }
            }
            else
            {
                // No motion, no pending request; just update view tracker and return
                _lastActiveViewId = currentActiveViewId;
                return;
            }

            // Raise section creation/sync event only for qualifying plan-like views.
            // Live section work is raised only from plan-like views, unless CmdLiveSync is set or
            // a forced sync is running.
            bool allowLive3DSectionSync = isActivePlanSyncCandidate || ViewSync.CmdLiveSync || isForcedLive3DSync;
            if ((ViewSync.Live3DSectionBox || ViewSync.Live2DSection) && allowLive3DSectionSync)
            {
                // SectionCount is reset before the raise. The event is raised only when views are
                // being arranged and none is already pending, so a burst of motion queues at most
                // one.
                ViewSync.SectionCount = 0;
                if (!ViewSync.SyncEvent.IsPending && ViewSync.ArrangeViews)
                {
                    // Transient camera states like Mirror can surface null active-view
                    // metadata first. Promote the tracked active view as soon as we see
                    // any non-null plan candidate so the source-plan guide exists early
                    // enough for the NS/EW section placement to keep its gap.
                    if (isActivePlanSyncCandidate)
                        ViewSync.LastActivePlanViewId = uiApp.ActiveUIDocument.ActiveView.Id;

                    if (isSyncDiagnosticsEnabled)
                    {
                        TraceSync($"Raising live section external event.");
                    }

                    ViewSync.SyncEvent.Raise();
                }
                else if (isSyncDiagnosticsEnabled)
                {
                    TraceSync($"Live section event not raised. IsPending={ViewSync.SyncEvent.IsPending}, ArrangeViews={ViewSync.ArrangeViews}.");
                }
            }
            else if (isSyncDiagnosticsEnabled && (ViewSync.Live3DSectionBox || ViewSync.Live2DSection) && !allowLive3DSectionSync)
            {
                TraceSync($"Skipped live section event raise for non-plan active view {FormatViewIdentity(uiApp.ActiveUIDocument.ActiveView)}. " +
                          $"CmdLiveSync={ViewSync.CmdLiveSync}, ForcedSync={isForcedLive3DSync}.");
            }

            // Past the live-section raise, only the zoom-propagation modes below need this cycle;
            // with only live modes on, the cycle ends here.
            if (!ViewSync.Syncing3DViews && !ViewSync.SyncingPlanViews && !ViewSync.SyncingElevationsWithPlan &&
                !ViewSync.SyncingElevationViews && !ViewSync.Syncing3DWithPlan)
            {
                return;
            }

            if (isSyncDiagnosticsEnabled)
            {
                TraceSync("Sync operations executing.");
            }

            IList<UIView> uiViews = null;
            Document doc = uiApp.ActiveUIDocument.Document;
            View activeView = uiApp.ActiveUIDocument.ActiveView;
            // These defaults hold when the active view is not a ViewPlan: base 0 and a vertical
            // range of 0..10 then feed the elevation, section and 3D rectangles.
            double planViewWidth = 10;
            double planZBase = 0;
            double planTopZ = 10;
            double planBottomZ = 0;

            uiViews = uiApp.ActiveUIDocument.GetOpenUIViews();
            activeView = uiApp.ActiveUIDocument.ActiveView;
            // Larger side of the active rectangle: corners (0,0) and (40,30) give 40, which sizes
            // the elevation Z range.
            planViewWidth = Math.Max(Math.Abs(currentZoomCorners[1].X - currentZoomCorners[0].X),
                                     Math.Abs(currentZoomCorners[1].Y - currentZoomCorners[0].Y));

            if (activeView is ViewPlan)
            {
                ViewPlan viewPlan = activeView as ViewPlan;
                if (viewPlan != null)
                {
                    // The plan's own level elevation becomes the floor base for elevation ranges
                    // and for the camera lock.
                    planZBase = viewPlan.GenLevel.ProjectElevation;
                    PlanViewRange vr = viewPlan.GetViewRange();

                    // Top and bottom of the view range are level elevation plus offset: a top clip
                    // on a level at 10 with offset 4 gives 14. An unresolved level falls back to
                    // base plus or minus 100.
                    Level topLevel = doc.GetElement(vr.GetLevelId(PlanViewPlane.TopClipPlane)) as Level;
                    Level bottomLevel = doc.GetElement(vr.GetLevelId(PlanViewPlane.BottomClipPlane)) as Level;

                    if (topLevel == null)
                    {
                        planTopZ = planZBase + 100;
                        TraceSync($"Top clip level not resolved for {FormatViewIdentity(activeView)}; using fallback TopZ={planTopZ:F4} (base {planZBase:F4} + 100).");
                    }
                    else
                    {
                        double topOffset = vr.GetOffset(PlanViewPlane.TopClipPlane);
                        planTopZ = topLevel.ProjectElevation + topOffset;
                        TraceSync($"Top clip for {FormatViewIdentity(activeView)}: Level='{topLevel.Name}' Elev={topLevel.ProjectElevation:F4} Offset={topOffset:F4} => TopZ={planTopZ:F4}");
                    }

                    if (bottomLevel == null)
                    {
                        planBottomZ = planZBase - 100;
                        TraceSync($"Bottom clip level not resolved for {FormatViewIdentity(activeView)}; using fallback DepthZ={planBottomZ:F4} (base {planZBase:F4} - 100).");
                    }
                    else
                    {
                        double bottomOffset = vr.GetOffset(PlanViewPlane.BottomClipPlane);
                        planBottomZ = bottomLevel.ProjectElevation + bottomOffset;
                        TraceSync($"Bottom clip for {FormatViewIdentity(activeView)}: Level='{bottomLevel.Name}' Elev={bottomLevel.ProjectElevation:F4} Offset={bottomOffset:F4} => DepthZ={planBottomZ:F4}");
                    }
                }
            }

            if (isSyncDiagnosticsEnabled)
            {
                TraceSync($"Computed source parameters for {FormatViewIdentity(activeView)} " +
                          $"PlanViewWidth={planViewWidth:F4}, PlanElevationBase={planZBase:F4}, " +
                          $"TopZ={planTopZ:F4}, DepthZ={planBottomZ:F4}, ActiveRect={FormatRectangle(currentZoomCorners)}");
            }

            // If source is 3D, invalidate the plan->3D camera lock so that an incoming
            // plan pan can recompute it from the current orientation rather than reusing
            // a lock that no longer matches the user's most recent 3D pan.
            if (activeView != null && activeView.ViewType == ViewType.ThreeD)
            {
                if (ViewSync.Syncing3DWithPlan || ViewSync.Live3DSectionBox)
                {
                    // Same integer key as the lock dictionary; removing the entry makes the next
                    // plan sync rebuild the lock from this view's current orientation.
                    int srcViewId = GetElementIdAsInt(activeView.Id);
                    if (_planTo3DCameraLockByViewId.Remove(srcViewId))
                    {
                        TraceSync($"Invalidated plan->3D camera lock for {FormatViewIdentity(activeView)}: " +
                                  $"user moved the 3D view directly.");
                    }
                }
            }

            if (activeView.ViewType == ViewType.ThreeD && ViewSync.Syncing3DViews)
            {
                View3D sourceView3D = activeView as View3D;
                if (isSyncDiagnosticsEnabled)
                {
                    TraceSync($"3D source sync start for {FormatViewIdentity(sourceView3D)} " +
                              $"Locked={sourceView3D.IsLocked}, Perspective={sourceView3D.IsPerspective}, " +
                              $"Orientation={FormatOrientation(sourceView3D.GetOrientation())}, " +
                              $"SourceRect={FormatRectangle(currentZoomCorners)}");
                }

                // A locked source propagates nothing to other 3D views.
                if (!sourceView3D.IsLocked)
                {
                    foreach (UIView view in uiViews)
                    {
                        View targetView = doc.GetElement(view.ViewId) as View;

                        // targetView is dereferenced without a null check, so every open
                        // UIView is assumed to resolve to a View.
                        if (ViewSync.DoNotSyncViewsOnSheets && targetView.ViewIsOnSheet())
                        {
                            if (isSyncDiagnosticsEnabled)
                            {
                                TraceSync($"Skipping 3D target on sheet: {FormatViewIdentity(targetView)}");
                            }

                            continue;
                        }

                        if (targetView.ViewType == ViewType.ThreeD && targetView.Id != activeView.Id)
                        {
                            View3D targetView3D = targetView as View3D;
                            // Perspective targets are skipped, and a locked target receives only
                            // the zoom rectangle while keeping its own orientation.
                            if (targetView3D.IsPerspective)
                            {
                                if (isSyncDiagnosticsEnabled)
                                {
                                    TraceSync($"Skipping 3D->3D target {FormatViewIdentity(targetView3D)}: perspective views cannot be synchronized.");
                                }

                                continue;
                            }

                            if (targetView3D.IsLocked)
                            {
                                view.ZoomAndCenterRectangle(currentZoomCorners[0], currentZoomCorners[1]);

                                if (isSyncDiagnosticsEnabled)
                                {
                                    TraceSync($"Applied 3D->3D zoom-only sync (locked) target={FormatViewIdentity(targetView3D)} " +
                                              $"ZoomRect={FormatRectangle(currentZoomCorners)}, " +
                                              $"CurrentOrientation={FormatOrientation(targetView3D.GetOrientation())}");
                                }

                                continue;
                            }

                            // Orientation is copied (a change made only inside a transaction) before
                            // the zoom rectangle is applied, so the rectangle is fitted in the
                            // source's orientation.
                            using (Transaction t = new Transaction(doc, "ViewSync: Sync 3D Orientation"))
                            {
                                t.Start();
                                targetView3D.SetOrientation(sourceView3D.GetOrientation());
                                t.Commit();
                            }
                            view.ZoomAndCenterRectangle(currentZoomCorners[0], currentZoomCorners[1]);

                            if (isSyncDiagnosticsEnabled)
                            {
                                TraceSync($"Applied 3D->3D sync target={FormatViewIdentity(targetView3D)} " +
                                          $"Orientation={FormatOrientation(targetView3D.GetOrientation())} " +
                                          $"ZoomRect={FormatRectangle(currentZoomCorners)}");
                            }
                        }
                    }
                }
                else if (isSyncDiagnosticsEnabled)
                {
                    TraceSync($"3D source is locked; skipping 3D->3D propagation for {FormatViewIdentity(sourceView3D)}.");
                }
            }

            if (activeView.IsHandledPlanType())
            {
                if (ViewSync.SyncingPlanViews || ViewSync.Syncing3DWithPlan || ViewSync.SyncingElevationsWithPlan || ViewSync.Live3DSectionBox)
                {
                    // Elevation Z range is the base plus or minus half the plan width, but never
                    // tighter than plus or minus 5. Base 10 with width 40 gives -10..30, and width
                    // 6 gives 5..15.
                    double nBaseMin = Math.Min(planZBase - planViewWidth / 2.0, planZBase - 5.0);
                    double nBaseMax = Math.Max(planZBase + planViewWidth / 2.0, planZBase + 5.0);

                    if (isSyncDiagnosticsEnabled)
                    {
                        TraceSync($"Elevation Z range for plan source {FormatViewIdentity(activeView)}: " +
                                  $"BaseElev={planZBase:F4}, ViewWidth={planViewWidth:F4}, " +
                                  $"nBaseMin={nBaseMin:F4} (min of base-width/2={(planZBase - planViewWidth / 2.0):F4}, base-5={(planZBase - 5.0):F4}), " +
                                  $"nBaseMax={nBaseMax:F4} (max of base+width/2={(planZBase + planViewWidth / 2.0):F4}, base+5={(planZBase + 5.0):F4})");
                    }

                    // Trace-only: compute visible model bounds vs sync extents (both sides) for non-topography elements.
                    bool hasVisibleBaseline = false;
                    XYZ traceVisibleMinPoint = null;
                    XYZ traceVisibleMaxPoint = null;
                    double traceVisibleBoundsWidth = 0.0;
                    double traceVisibleBoundsHeight = 0.0;
                    double traceSourceCoverageX = double.NaN;
                    double traceSourceCoverageY = double.NaN;
                    double traceSourceCoverageArea = double.NaN;
                    XYZ traceSourceCenterNormalized = null;

                    // The coverage baseline is computed only with diagnostics on and 3D-with-plan
                    // sync, and is later compared with each 3D target's coverage.
                    if (isSyncDiagnosticsEnabled && ViewSync.Syncing3DWithPlan)
                    {
                        hasVisibleBaseline = TryGetVisibleModelBoundsWithoutTopography(
                            activeView,
                            out traceVisibleMinPoint,
                            out traceVisibleMaxPoint);

                        if (hasVisibleBaseline)
                        {
                            traceVisibleBoundsWidth = Math.Abs(traceVisibleMaxPoint.X - traceVisibleMinPoint.X);
                            traceVisibleBoundsHeight = Math.Abs(traceVisibleMaxPoint.Y - traceVisibleMinPoint.Y);

                            double traceSourceSpanX = Math.Abs(currentZoomCorners[1].X - currentZoomCorners[0].X);
                            double traceSourceSpanY = Math.Abs(currentZoomCorners[1].Y - currentZoomCorners[0].Y);
                            double traceSourceArea = traceSourceSpanX * traceSourceSpanY;
                            double traceBoundsArea = traceVisibleBoundsWidth * traceVisibleBoundsHeight;
                            // Share of the visible model bounds shown in the plan: 50 visible of
                            // 100 wide reads 50%. Zero-size bounds give n/a through SafeDivide.
                            traceSourceCoverageX = SafeDivide(traceSourceSpanX, traceVisibleBoundsWidth);
                            traceSourceCoverageY = SafeDivide(traceSourceSpanY, traceVisibleBoundsHeight);
                            traceSourceCoverageArea = SafeDivide(traceSourceArea, traceBoundsArea);
                            XYZ traceSourceCenter = GetZoomCenter(currentZoomCorners, 0.0);
                            traceSourceCenterNormalized = GetNormalizedCenterInBounds(
                                traceSourceCenter,
                                traceVisibleMinPoint,
                                traceVisibleMaxPoint);

                            TraceSync($"Plan coverage baseline for {FormatViewIdentity(activeView)} " +
                                      $"VisibleSize=({traceSourceSpanX:F4}, {traceSourceSpanY:F4}) " +
                                      $"BoundsSize=({traceVisibleBoundsWidth:F4}, {traceVisibleBoundsHeight:F4}) " +
                                      $"Coverage(X/Y/Area)=({FormatPercentage(traceSourceCoverageX)}, {FormatPercentage(traceSourceCoverageY)}, {FormatPercentage(traceSourceCoverageArea)}) " +
                                      $"NormalizedCenter={FormatNormalizedCenter(traceSourceCenterNormalized)}");
                        }
                        else
                        {
                            TraceSync($"Plan coverage baseline unavailable for {FormatViewIdentity(activeView)}; no non-topography bounds.");
                        }
                    }

                    if (isSyncDiagnosticsEnabled)
                    {
                        TraceSync($"Plan source sync start for {FormatViewIdentity(activeView)} " +
                                  $"nBaseMin={nBaseMin:F4}, nBaseMax={nBaseMax:F4}, ActiveRect={FormatRectangle(currentZoomCorners)}");
                    }

                    foreach (UIView view in uiViews)
                    {
                        View targetView = doc.GetElement(view.ViewId) as View;

                        // Elevations and generic sections follow the plan only when views are
                        // arranged and either elevation or 3D-with-plan sync is on.
                        bool maintainTargetPlanZ = ViewSync.ArrangeViews && (ViewSync.SyncingElevationsWithPlan || ViewSync.Syncing3DWithPlan);

                        // Each target passes through every type block below in turn; only the 3D
                        // and section blocks use continue, which skips the rest for that target.
                        if ((targetView.ViewType == ViewType.FloorPlan || targetView.ViewType == ViewType.EngineeringPlan) &&
                            targetView.Id != activeView.Id &&
                            ViewSync.SyncingPlanViews &&
                            ViewSync.ArrangeViews)
                        {
                            if (ViewSync.MaintainPlanViewZValue)
                            {
                                // Maintain-Z mode hands both the source corners and the target's
                                // current corners to GeometryUtils.GetCornersBasedOnCenterPoint
                                // and applies the pair it returns.
                                IList<XYZ> targetOriginalCorners = view.GetZoomCorners();
                                IList<XYZ> preservedCorners = GeometryUtils.GetCornersBasedOnCenterPoint(
                                    currentZoomCorners, targetOriginalCorners);
                                view.ZoomAndCenterRectangle(preservedCorners[0], preservedCorners[1]);

                                if (isSyncDiagnosticsEnabled)
                                {
                                    TraceSync($"Plan->Plan sync (MaintainZ) target={FormatViewIdentity(targetView)} " +
                                              $"TargetOriginalRect={FormatRectangle(targetOriginalCorners)} AppliedRect={FormatRectangle(preservedCorners)}");
                                }
                            }
                            else
                            {
                                view.ZoomAndCenterRectangle(currentZoomCorners[0], currentZoomCorners[1]);

                                if (isSyncDiagnosticsEnabled)
                                {
                                    TraceSync($"Plan->Plan sync target={FormatViewIdentity(targetView)} " +
                                              $"AppliedRect={FormatRectangle(currentZoomCorners)}");
                                }
                            }
                        }

                        // Ceiling and area plans follow the same two modes as floor plans.
                        if ((targetView.ViewType == ViewType.CeilingPlan || targetView.ViewType == ViewType.AreaPlan) &&
                            targetView.Id != activeView.Id &&
                            ViewSync.SyncingPlanViews &&
                            ViewSync.ArrangeViews)
                        {
                            if (ViewSync.MaintainPlanViewZValue)
                            {
                                IList<XYZ> targetOriginalCorners = view.GetZoomCorners();
                                IList<XYZ> preservedCorners = GeometryUtils.GetCornersBasedOnCenterPoint(
                                    currentZoomCorners, targetOriginalCorners);
                                view.ZoomAndCenterRectangle(preservedCorners[0], preservedCorners[1]);

                                if (isSyncDiagnosticsEnabled)
                                {
                                    TraceSync($"Plan->Ceiling/Area sync (MaintainZ) target={FormatViewIdentity(targetView)} " +
                                              $"TargetOriginalRect={FormatRectangle(targetOriginalCorners)} AppliedRect={FormatRectangle(preservedCorners)}");
                                }
                            }
                            else
                            {
                                view.ZoomAndCenterRectangle(currentZoomCorners[0], currentZoomCorners[1]);

                                if (isSyncDiagnosticsEnabled)
                                {
                                    TraceSync($"Plan->Ceiling/Area sync target={FormatViewIdentity(targetView)} " +
                                              $"AppliedRect={FormatRectangle(currentZoomCorners)}");
                                }
                            }
                        }

                        // Plan corners give the horizontal extent, and Z runs from nBaseMax down
                        // to nBaseMin, e.g. from 30 to -10 for base 10 and width 40.
                        if (targetView.ViewType == ViewType.Elevation && targetView.Id != activeView.Id && maintainTargetPlanZ)
                        {
                            // Elevation follows the plan's horizontal extent within the plan-derived Z range.
                            XYZ elevUpperLeft = new XYZ(currentZoomCorners[0].X, currentZoomCorners[0].Y, nBaseMax);
                            XYZ elevBottomRight = new XYZ(currentZoomCorners[1].X, currentZoomCorners[1].Y, nBaseMin);

                            view.ZoomAndCenterRectangle(elevUpperLeft, elevBottomRight);

                            if (isSyncDiagnosticsEnabled)
                            {
                                TraceSync($"Plan->Elevation sync target={FormatViewIdentity(targetView)} " +
                                          $"AppliedRect=[{FormatPoint(elevUpperLeft)} -> {FormatPoint(elevBottomRight)}]");
                            }
                        }

                        // A view counts as the Live 3D target only when Live 3D is on and its name
                        // matches the current user's live 3D section. ZoomFit, the zoom level
                        // multiplier and the zoom lock apply only to that view.
                        bool isLive3DTargetView = ViewSync.Live3DSectionBox && LiveSectionViewService.IsCurrentUserLive3DSectionName(targetView.Name);
                        bool isLive3DZoomFit = isLive3DTargetView && ViewSync.Live3DLiveZoomFit;
                        double live3DZoomLevelScale = isLive3DTargetView ? GetLive3DZoomLevelScale(ViewSync.Live3DLiveZoomLevel) : 1.0;
                        bool isLive3DZoomLockActive = isLive3DTargetView && ViewSync.Live3DZoomLock;

                        // Ordinary 3D targets follow only with 3D-with-plan sync, while the Live
                        // 3D view follows whenever Live 3D is on.
                        if (targetView.ViewType == ViewType.ThreeD &&
                            targetView.Id != activeView.Id &&
                            (ViewSync.Syncing3DWithPlan || isLive3DTargetView))
                        {
                            // Skip 3D views that reside on a sheet if the adopter has that option on
                            if (ViewSync.DoNotSyncViewsOnSheets && targetView.ViewIsOnSheet())
                            {
                                if (isSyncDiagnosticsEnabled)
                                {
                                    TraceSync($"Skipping plan->3D target on sheet: {FormatViewIdentity(targetView)}");
                                }

                                continue;
                            }

                            View3D target3D = targetView as View3D;
                            if (target3D == null)
                                continue;

                            if (target3D.IsPerspective)
                            {
                                if (isSyncDiagnosticsEnabled)
                                {
                                    TraceSync($"Skipping plan->3D target {FormatViewIdentity(target3D)}: perspective views cannot be synchronized.");
                                }

                                continue;
                            }

                            if (target3D.IsLocked)
                            {
                                if (isSyncDiagnosticsEnabled)
                                {
                                    TraceSync($"Plan->3D target {FormatViewIdentity(target3D)} is locked: applying plan-calibrated zoom; orientation will not be changed.");
                                }
                            }
                            else if (isSyncDiagnosticsEnabled && isLive3DZoomLockActive)
                            {
                                TraceSync($"Plan->3D target {FormatViewIdentity(target3D)} has Live 3D lock active: zoom scale and camera orientation updates are disabled; recentering only.");
                            }

                            // A new lock takes its reference from the target's current corners, so
                            // a target with no corners is skipped.
                            IList<XYZ> preOperationCorners = view.GetZoomCorners();
                            if (preOperationCorners == null || preOperationCorners.Count < 2)
                            {
                                if (isSyncDiagnosticsEnabled)
                                {
                                    TraceSync($"Skipping plan->3D target {FormatViewIdentity(target3D)} because zoom corners are unavailable.");
                                }

                                continue;
                            }

                            if (isSyncDiagnosticsEnabled)
                            {
                                TraceSync($"Plan->3D candidate target={FormatViewIdentity(target3D)} " +
                                          $"Current3DRect={FormatRectangle(preOperationCorners)} " +
                                          $"CurrentOrientation={FormatOrientation(target3D.GetOrientation())}");
                            }

                            // Compute eye position from plan, orientation from stored lock.
                            // Calibrates to the plan's current dimensions automatically on first run.
                            PlanTo3DCameraLockState cameraLockState = GetOrCreatePlanTo3DCameraLockState(
                                target3D, preOperationCorners, currentZoomCorners, planTopZ, planBottomZ, planZBase, target3D.IsLocked);

                            if (cameraLockState == null)
                            {
                                if (isSyncDiagnosticsEnabled)
                                {
                                    TraceSync($"Skipping plan->3D target {FormatViewIdentity(target3D)} because camera lock state could not be created.");
                                }

                                continue;
                            }

                            // Compute plan center and target 3D center
                            XYZ planCenter = new XYZ(
                                (currentZoomCorners[0].X + currentZoomCorners[1].X) / 2.0,
                                (currentZoomCorners[0].Y + currentZoomCorners[1].Y) / 2.0,
                                0.0);

                            // Pan is measured against the lock's plan center: a lock center of
                            // (100,50) and a current center of (110,45) move the 3D center by
                            // (10,-5).
                            double centerDeltaX = planCenter.X - cameraLockState.LockedPlanCenter.X;
                            double centerDeltaY = planCenter.Y - cameraLockState.LockedPlanCenter.Y;

                            // ===== 3D VIEW LOCK: Recenter with locked orientation =====
                            if (isLive3DZoomLockActive)
                            {
                                // The live zoom lock looks at the plan's floor level.
                                double lookAtPlanarZ = planZBase;

                                if (isSyncDiagnosticsEnabled)
                                {
                                    TraceSync($"Live 3D lock recenter for {FormatViewIdentity(target3D)}: " +
                                              $"PlanCenterXY=({planCenter.X:F4}, {planCenter.Y:F4}), " +
                                              $"LookAtZ={lookAtPlanarZ:F4}, " +
                                              $"PanDelta=({centerDeltaX:F4}, {centerDeltaY:F4}), " +
                                              $"Orientation={FormatOrientation(target3D.GetOrientation())}");
                                }

                                // If overriding the default 3d view on opening, recenter without lock
                                if (!target3D.IsLocked)
                                {
                                    ApplyPlanTo3DCameraLock(target3D, cameraLockState, planCenter.X, planCenter.Y, lookAtPlanarZ);
                                    continue;
                                }

                                if (target3D.IsLocked)
                                {
                                    if (isSyncDiagnosticsEnabled)
                                        TraceSync($"Skipped live 3D lock recenter for {FormatViewIdentity(target3D)}: view is locked by user.");
                                    continue;
                                }
                            }

                            // The zoom ratio is current plan size over locked plan size; a plan
                            // narrowed from 40 to 20 wide gives 0.5 and halves the 3D half width.
                            double scaleX = 1.0;
                            if (cameraLockState.LockedPlanWidth > Epsilon)
                                scaleX = Math.Abs(currentZoomCorners[1].X - currentZoomCorners[0].X) / cameraLockState.LockedPlanWidth;

                            // Snap tiny deviations (e.g. DPI-scaling rounding) to exactly 1.0
                            // so the 3D target's locked dimensions aren't incorrectly resized.
                            double scaleY = 1.0;
                            if (cameraLockState.LockedPlanHeight > Epsilon)
                            {
                                scaleY = Math.Abs(currentZoomCorners[1].Y - currentZoomCorners[0].Y) / cameraLockState.LockedPlanHeight;
                            }

                            double rawScaleX = scaleX;
                            double rawScaleY = scaleY;
                            scaleX = NormalizeZoomScale(scaleX);
                            scaleY = NormalizeZoomScale(scaleY);
                            // The two normalized ratios are averaged and normalized again, so X
                            // 0.5 and Y 0.6 give 0.55. For a Live 3D target with ZoomFit off,
                            // TIGHT then turns 0.55 into 0.4675.
                            double rawCombinedScale = (scaleX + scaleY) / 2.0;
                            double combinedScale = NormalizeZoomScale(rawCombinedScale);
                            double effectiveCombinedScale = combinedScale;

                            // Apply the selected fixed 3D zoom multiplier only when
                            // the target is a Live 3D view and ZoomFit is off.
                            if (isLive3DTargetView && !isLive3DZoomFit)
                            {
                                effectiveCombinedScale = NormalizeZoomScale(combinedScale * live3DZoomLevelScale);
                            }

                            if (isSyncDiagnosticsEnabled)
                            {
                                TraceSync($"Plan delta for target {FormatViewIdentity(targetView)}: " +
                                          $"CurrentCenter={FormatPoint(planCenter)}, BaseCenter={FormatPoint(cameraLockState.LockedPlanCenter)}, " +
                                          $"PanDelta=({centerDeltaX:F4}, {centerDeltaY:F4}), " +
                                          $"RawScaleX={rawScaleX:F6} => NormScaleX={scaleX:F6}, " +
                                          $"RawScaleY={rawScaleY:F6} => NormScaleY={scaleY:F6}, " +
                                          $"RawCombined={rawCombinedScale:F6} => ZoomScale={combinedScale:F6}, EffectiveZoomScale={effectiveCombinedScale:F6}, " +
                                          $"Live3DZoomLevel={ViewSync.Live3DLiveZoomLevel}, Live3DZoomLevelScale={live3DZoomLevelScale:F4}, " +
                                          $"Live3DZoomFit={isLive3DZoomFit}, " +
                                          $"CurrentPlanSize=({Math.Abs(currentZoomCorners[1].X - currentZoomCorners[0].X):F4}, {Math.Abs(currentZoomCorners[1].Y - currentZoomCorners[0].Y):F4}), " +
                                          $"BasePlanSize=({cameraLockState.LockedPlanWidth:F4}, {cameraLockState.LockedPlanHeight:F4})");
                            }

                            // Compute target 3D position centered on plan delta
                            double target3DCenterX = cameraLockState.Locked3DCenter.X + centerDeltaX;
                            double target3DCenterY = cameraLockState.Locked3DCenter.Y + centerDeltaY;

                            // Half extents are the locked halves times the ratio, floored at
                            // MinimumHalfExtent: a locked half width of 20 at ratio 0.5 gives 10.
                            double scaled3DHalfWidth  = cameraLockState.Locked3DHalfWidth  * effectiveCombinedScale;
                            double scaled3DHalfHeight = cameraLockState.Locked3DHalfHeight * effectiveCombinedScale;
                            double finalDrawingXExtents = Math.Max(scaled3DHalfWidth,  MinimumHalfExtent);
                            double finalDrawingYExtents = Math.Max(scaled3DHalfHeight, MinimumHalfExtent);

                            XYZ liveSectionMin = null;
                            XYZ liveSectionMax = null;
                            bool hasLive3DSectionBoxBounds = false;
                            // ZoomFit replaces the plan-derived center and size with the section
                            // box's own XY center and half sizes, ignoring pan and zoom ratio.
                            // Without a box, the plan values stay.
                            if (isLive3DZoomFit)
                            {
                                hasLive3DSectionBoxBounds = TryGetLive3DSectionBoxBounds(target3D, out liveSectionMin, out liveSectionMax);
                                if (hasLive3DSectionBoxBounds)
                                {
                                    target3DCenterX = (liveSectionMin.X + liveSectionMax.X) / 2.0;
                                    target3DCenterY = (liveSectionMin.Y + liveSectionMax.Y) / 2.0;
                                    scaled3DHalfWidth = Math.Abs(liveSectionMax.X - liveSectionMin.X) / 2.0;
                                    scaled3DHalfHeight = Math.Abs(liveSectionMax.Y - liveSectionMin.Y) / 2.0;
                                    finalDrawingXExtents = Math.Max(scaled3DHalfWidth, MinimumHalfExtent);
                                    finalDrawingYExtents = Math.Max(scaled3DHalfHeight, MinimumHalfExtent);
                                }
                                else
                                {
                                    TraceSync($"Live 3D ZoomFit fallback for {FormatViewIdentity(target3D)}: section box bounds unavailable, using plan-based sync extents.");
                                }
                            }

                            TraceSync($"3D sync target position for {FormatViewIdentity(targetView)}: " +
                                      $"CenterXY=({target3DCenterX:F4}, {target3DCenterY:F4}), " +
                                      $"LockedCenter={FormatPoint(cameraLockState.Locked3DCenter)}, " +
                                      $"LockedHalfXY=({cameraLockState.Locked3DHalfWidth:F4}, {cameraLockState.Locked3DHalfHeight:F4}), " +
                                      $"RawHalfXY=({scaled3DHalfWidth:F4}, {scaled3DHalfHeight:F4}), " +
                                      $"FinalHalfXY=({finalDrawingXExtents:F4}, {finalDrawingYExtents:F4}), " +
                                      $"HalfWidthClamped={finalDrawingXExtents <= MinimumHalfExtent}, HalfHeightClamped={finalDrawingYExtents <= MinimumHalfExtent}, " +
                                      $"AppliedLive3DZoomFit={hasLive3DSectionBoxBounds}");

                            // Vertical extents: section box range for ZoomFit, otherwise centered on the plan view range.
                            double finalDrawingZMin;
                            double finalDrawingZMax;

                            if (hasLive3DSectionBoxBounds)
                            {
                                finalDrawingZMin = liveSectionMin.Z;
                                finalDrawingZMax = liveSectionMax.Z;
                                // A section box less than 0.02 tall is widened to plus or minus
                                // MinimumHalfExtent around its middle.
                                if (Math.Abs(finalDrawingZMax - finalDrawingZMin) < 0.02)
                                {
                                    double zCenter = (finalDrawingZMin + finalDrawingZMax) / 2.0;
                                    finalDrawingZMin = zCenter - MinimumHalfExtent;
                                    finalDrawingZMax = zCenter + MinimumHalfExtent;
                                }
                            }
                            else
                            {
                                // Otherwise Z is centered on the plan's view range, whose height
                                // is floored at 0.5. The half height is the larger of half that
                                // range and 10 percent of the larger XY half extent. Range 0..14
                                // gives 7 plus or minus 7 for half extents of 30, and 7 plus or
                                // minus 10 for half extents of 100.
                                double verticalCenterZ = (planBottomZ + planTopZ) / 2.0;
                                double viewRangeHeight = Math.Max(Math.Abs(planTopZ - planBottomZ), 0.5);
                                double halfRange = Math.Max(finalDrawingXExtents, finalDrawingYExtents) * 0.1;
                                double verticalHalfRange = Math.Max(viewRangeHeight / 2.0, halfRange);
                                finalDrawingZMin = verticalCenterZ - verticalHalfRange;
                                finalDrawingZMax = verticalCenterZ + verticalHalfRange;
                            }

                            // The middle of the vertical span becomes the look-at height for the
                            // camera move.
                            double zCenter3D = (finalDrawingZMin + finalDrawingZMax) / 2.0;
                            TraceSync($"Vertical extent for {FormatViewIdentity(target3D)}: " +
                                      $"DepthZ={planBottomZ:F4}, TopZ={planTopZ:F4}, " +
                                      $"Bottom={finalDrawingZMin:F4}, Top={finalDrawingZMax:F4}, ZCenter={zCenter3D:F4}, " +
                                      $"AppliedLive3DZoomFit={hasLive3DSectionBoxBounds}");

                            // Opposite corners of the 3D zoom box: center minus half extents at
                            // the bottom, center plus half extents at the top.
                            XYZ correctedCorner1 = new XYZ(
                                target3DCenterX - finalDrawingXExtents,
                                target3DCenterY - finalDrawingYExtents,
                                finalDrawingZMin);
                            XYZ correctedCorner2 = new XYZ(
                                target3DCenterX + finalDrawingXExtents,
                                target3DCenterY + finalDrawingYExtents,
                                finalDrawingZMax);

                            TraceSync($"Applying zoom sync to 3D target {FormatViewIdentity(targetView)}: " +
                                      $"Center=({target3DCenterX:F4}, {target3DCenterY:F4}), HalfSize=({finalDrawingXExtents:F4}, {finalDrawingYExtents:F4}), " +
                                      $"Vertical=({finalDrawingZMin:F4}, {finalDrawingZMax:F4}), " +
                                      $"Corner1={FormatPoint(correctedCorner1)}, Corner2={FormatPoint(correctedCorner2)}");

                            if (isSyncDiagnosticsEnabled)
                            {
                                XYZ postVisibleMinPoint;
                                XYZ postVisibleMaxPoint;
                                // Diagnostic only: compares the target's coverage of its own
                                // visible bounds with the plan's coverage, using the rectangle
                                // about to be applied; deltas are NaN without a plan baseline.
                                if (TryGetVisibleModelBoundsWithoutTopography(target3D, out postVisibleMinPoint, out postVisibleMaxPoint))
                                {
                                    double postVisibleBoundsWidth = Math.Abs(postVisibleMaxPoint.X - postVisibleMinPoint.X);
                                    double postVisibleBoundsHeight = Math.Abs(postVisibleMaxPoint.Y - postVisibleMinPoint.Y);

                                    // 3D analysis uses projected sync corners against the target's visible bounds.
                                    double spanX = Math.Abs(correctedCorner2.X - correctedCorner1.X);
                                    double spanY = Math.Abs(correctedCorner2.Y - correctedCorner1.Y);
                                    double postSyncAreaVisibleSize = spanX * spanY;
                                    double postSyncAreaBoundsSize = postVisibleBoundsWidth * postVisibleBoundsHeight;

                                    double postCoverageX = SafeDivide(spanX, postVisibleBoundsWidth);
                                    double postCoverageY = SafeDivide(spanY, postVisibleBoundsHeight);
                                    double postCoverageArea = SafeDivide(postSyncAreaVisibleSize, postSyncAreaBoundsSize);
                                    XYZ postCenterNormalized = GetNormalizedCenterInBounds(
                                        new XYZ(target3DCenterX, target3DCenterY, 0.0),
                                        postVisibleMinPoint,
                                        postVisibleMaxPoint);

                                    double coverageDeltaX = hasVisibleBaseline ? (postCoverageX - traceSourceCoverageX) : double.NaN;
                                    double coverageDeltaY = hasVisibleBaseline ? (postCoverageY - traceSourceCoverageY) : double.NaN;
                                    double coverageDeltaArea = hasVisibleBaseline ? (postCoverageArea - traceSourceCoverageArea) : double.NaN;
                                    double centerXDelta = hasVisibleBaseline ? (postCenterNormalized.X - traceSourceCenterNormalized.X) : double.NaN;
                                    double centerYDelta = hasVisibleBaseline ? (postCenterNormalized.Y - traceSourceCenterNormalized.Y) : double.NaN;

                                    TraceSync($"Plan->3D parity diagnostics target={FormatViewIdentity(target3D)} " +
                                              $"PlanCoverage(X/Y/Area)=({FormatPercentage(traceSourceCoverageX)}, {FormatPercentage(traceSourceCoverageY)}, {FormatPercentage(traceSourceCoverageArea)}) " +
                                              $"TargetCoverage(X/Y/Area)=({FormatPercentage(postCoverageX)}, {FormatPercentage(postCoverageY)}, {FormatPercentage(postCoverageArea)}) " +
                                              $"CoverageDelta(X/Y/Area)=({FormatPercentage(coverageDeltaX)}, {FormatPercentage(coverageDeltaY)}, {FormatPercentage(coverageDeltaArea)}) " +
                                              $"PlanCenterNorm={FormatNormalizedCenter(traceSourceCenterNormalized)} " +
                                              $"TargetCenterNorm={FormatNormalizedCenter(postCenterNormalized)} " +
                                              $"CenterDeltaNorm=({centerXDelta:F4}, {centerYDelta:F4})");
                                }
                                else
                                {
                                    TraceSync($"Plan->3D parity diagnostics unavailable for target {FormatViewIdentity(target3D)}; no non-topography bounds.");
                                }
                            }

                            // The zoom rectangle is applied first and the camera moved after it; a
                            // locked view receives only the rectangle.
                            view.ZoomAndCenterRectangle(correctedCorner1, correctedCorner2);

                            // Apply camera lock: eye position + orientation, but NOT SectionBox
                            if (!target3D.IsLocked)
                            {
                                ApplyPlanTo3DCameraLock(target3D, cameraLockState, target3DCenterX, target3DCenterY, zCenter3D);
                            }
                            else if (isSyncDiagnosticsEnabled)
                            {
                                TraceSync($"Skipped camera orientation lock for {FormatViewIdentity(target3D)}: view is locked by user.");
                            }
                        }

                        // The current user's live 2D sections are excluded from the generic
                        // section sync below.
                        bool isLive2DSectionTarget = LiveSectionViewService.IsCurrentUserLive2DSectionName(targetView.Name);

                        if (targetView.ViewType == ViewType.Section &&
                            targetView.Id != activeView.Id &&
                            maintainTargetPlanZ &&
                            !isLive2DSectionTarget)
                        {
                            if (ViewSync.DoNotSyncViewsOnSheets && targetView.ViewIsOnSheet())
                            {
                                if (isSyncDiagnosticsEnabled)
                                {
                                    TraceSync($"Skipping plan->section target on sheet: {FormatViewIdentity(targetView)}");
                                }

                                continue;
                            }

                            // Generic sections take the plan's horizontal corners, with the view
                            // range bottom and top as Z.
                            XYZ upperLeft = new XYZ(currentZoomCorners[0].X, currentZoomCorners[0].Y, planBottomZ);
                            XYZ bottomRight = new XYZ(currentZoomCorners[1].X, currentZoomCorners[1].Y, planTopZ);

                            view.ZoomAndCenterRectangle(upperLeft, bottomRight);

                            if (isSyncDiagnosticsEnabled)
                            {
                                TraceSync($"Plan->Section sync target={FormatViewIdentity(targetView)} " +
                                          $"AppliedRect=[{FormatPoint(upperLeft)} -> {FormatPoint(bottomRight)}]");
                            }
                        }
                    }
                }
            }

            // With an elevation source, other elevations looking the same way or exactly the
            // opposite way receive the same rectangle; other directions are skipped.
            if (activeView.ViewType == ViewType.Elevation && ViewSync.SyncingElevationViews && ViewSync.ArrangeViews)
            {
                if (isSyncDiagnosticsEnabled)
                {
                    TraceSync($"Elevation source sync start for {FormatViewIdentity(activeView)} " +
                              $"ViewDirection={FormatPoint(activeView.ViewDirection)} " +
                              $"SourceRect={FormatRectangle(currentZoomCorners)}");
                }

                foreach (UIView view in uiViews)
                {
                    View targetView = doc.GetElement(view.ViewId) as View;

                    if (targetView.ViewType == ViewType.Elevation && targetView.Id != activeView.Id)
                    {
                        if (targetView.ViewDirection.IsAlmostEqualTo(activeView.ViewDirection) ||
                            targetView.ViewDirection.Negate().IsAlmostEqualTo(activeView.ViewDirection))
                        {
                            view.ZoomAndCenterRectangle(currentZoomCorners[0], currentZoomCorners[1]);

                            if (isSyncDiagnosticsEnabled)
                            {
                                TraceSync($"Elevation->Elevation sync target={FormatViewIdentity(targetView)} " +
                                          $"TargetDirection={FormatPoint(targetView.ViewDirection)} " +
                                          $"AppliedRect={FormatRectangle(currentZoomCorners)}");
                            }
                        }
                        else if (isSyncDiagnosticsEnabled)
                        {
                            TraceSync($"Skipping elevation->elevation sync for {FormatViewIdentity(targetView)}: " +
                                      $"TargetDirection={FormatPoint(targetView.ViewDirection)} does not match " +
                                      $"SourceDirection={FormatPoint(activeView.ViewDirection)}");
                        }
                    }

                    string targetViewName = targetView.Name;

                    // On an elevation source, only a section named exactly "ViewSyncSection"
                    // follows. Its Z range is the elevation's own, from the zoom corners.
                    if (targetView.ViewType == ViewType.Section && targetView.Id != activeView.Id && targetViewName == "ViewSyncSection")
                    {
                        XYZ upperLeft = currentZoomCorners[0];
                        XYZ bottomRight = currentZoomCorners[1];
                        view.ZoomAndCenterRectangle(upperLeft, bottomRight);

                        if (isSyncDiagnosticsEnabled)
                        {
                            TraceSync($"Elevation->Section sync target={FormatViewIdentity(targetView)} " +
                                      $"SourceRect={FormatRectangle(currentZoomCorners)}, " +
                                      $"DepthZ={upperLeft.Z:F4}, TopZ={bottomRight.Z:F4}, " +
                                      $"AppliedRect=[{FormatPoint(upperLeft)} -> {FormatPoint(bottomRight)}]");
                        }
                    }
                }
            }
        }

        private static void SyncFrom3DViewInput()
        {
        }

    }
}
