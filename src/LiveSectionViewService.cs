/*
 * Creates, finds, restyles and deletes the current user's working views in a Revit document: two
 * 2D sections (north-south and east-west) and one 3D view, each found by a name built from the OS
 * user name and an optional plan view name. Section geometry flows from the document's model
 * bounding box through DeriveSectionGeometry into a SectionGeometry value, which BuildNSSectionBox
 * and BuildEWSectionBox turn into the boxes passed to ViewSection.CreateSection. Existing 2D
 * sections are reused and renamed, and NeedsLive2DSectionRecreate reports when a found section's
 * geometry looks stale. The 3D view is updated in place when its template can be applied;
 * otherwise it is deleted and rebuilt with the user's camera and section box put back. Plan-view
 * cut-indicator lines are tracked in two static dictionaries keyed by plan view id, and every
 * method that changes the document needs the caller to hold an open Revit transaction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using ViewSync.Extensions;

namespace ViewSync
{
    /// <summary>
    /// Manages the 2.5D live section views used while View Sync is Full.
    ///
    /// Behaviour:
    ///   - Names are derived from the current user:   Work_2D_<User>_NS / Work_2D_<User>_EW   and   Work_3D_<User>,
    ///     optionally suffixed with the plan view name
    ///   - Deleting live views removes the sections; view templates are left untouched
    ///   - Section geometry is derived from the document's model bounding box
    ///   - Cut planes sit 10 ft outside the model's minimum X / Y extents
    ///   - Section Z range covers the plan range plus a 10 ft margin above and below
    /// </summary>
    internal static class LiveSectionViewService
    {
        /// <summary>
        /// Both prefixes start every live view name; the name matchers compare against prefix plus
        /// sanitized user name, so changing either string stops the code from finding views created
        /// under the old value.
        /// </summary>
        private const string TwoDPrefix = "Work_2D_";
        private const string ThreeDPrefix = "Work_3D_";

        // Fallback geometry constants (used when bounding box is unavailable)
        private const double DefaultHalfWidthFt = 100.0;
        /// <summary>
        /// Used by DeriveSectionGeometry as the plan height when planTopZ - planBottomZ is under 1
        /// ft, e.g. top 10 and bottom 10 give 0, so the section height becomes 40 + 2 × 10 = 60 ft.
        /// </summary>
        private const double DefaultHeightFt = 40.0;
        /// <summary>
        /// Fallback far-clip depth for both sections; the fallback cut planes sit at
        /// -DefaultDepthFt / 2 = -100 ft, so the depth reaches to +100 ft around the world origin.
        /// </summary>
        private const double DefaultDepthFt = 200.0;
        /// <summary>
        /// Applied below the plan bottom, above the plan top, outside the model's min X/Y for the
        /// cut planes, beyond its max X/Y for the far clip, and on all six sides of the initial 3D
        /// section box.
        /// </summary>
        private const double SectionMarginFt = 10.0;  // 10-ft setback margin
        /// <summary>
        /// Serves two roles: the smallest plan height DeriveSectionGeometry accepts before falling
        /// back to DefaultHeightFt, and the shortest half-length of a cut-indicator line.
        /// </summary>
        private const double MinimumGuideHalfExtentFt = 1.0;

        /// <summary>
        /// Selects which of the two 2D live sections a call works on; any other value cast to this
        /// type makes DeleteLive2DSection and EnsureLive2DSectionExistsCore throw
        /// ArgumentOutOfRangeException.
        /// </summary>
        internal enum Live2DSectionKind
        {
            NorthSouth = 0,
            EastWest = 1
        }

        // "(None)" is the sentinel the UI uses when no template is selected
        private const string NoneSelection = "(None)";

        // If section box origin Z differs from plan mid-elevation by more than this, recreate.
        private const double LegacySectionOriginZToleranceFt = 200.0;

        // If crop local Y limits are legacy-sized, recreate.
        private const double LegacyCropLocalYLimitFt = 500.0;

        // Cached bounding box from the most recent ComputeModelBoundingBox call.
        internal static BoundingBoxXYZ CachedModelBoundingBox { get; private set; }

        /// <summary>
        /// Full name for the NS section; with user name User and plan Level 1 this yields
        /// Work_2D_User_NS_Level 1, and an empty plan name yields just Work_2D_User_NS.
        /// </summary>
        public static string ComputeNSSectionName(string planViewName = "")
        {
            return ComposeLiveViewName(ComputeNSSectionBaseName(), planViewName);
        }

        public static string ComputeEWSectionName(string planViewName = "")
        {
            return ComposeLiveViewName(ComputeEWSectionBaseName(), planViewName);
        }

        /// <summary>
        /// The 3D name has no direction suffix, e.g. Work_3D_User or Work_3D_User_Level 1.
        /// </summary>
        public static string Compute3DSectionName(string planViewName = "")
        {
            return ComposeLiveViewName(Compute3DSectionBaseName(), planViewName);
        }

        /// <summary>
        /// True when the name belongs to either of the current user's 2D sections;
        /// DeleteAllCurrentUserLiveViews uses this to gather both kinds in one pass.
        /// </summary>
        internal static bool IsCurrentUserLive2DSectionName(string viewName)
        {
            if (string.IsNullOrWhiteSpace(viewName))
            {
                return false;
            }

            return IsCurrentUserLive2DSectionName(viewName, Live2DSectionKind.NorthSouth)
                || IsCurrentUserLive2DSectionName(viewName, Live2DSectionKind.EastWest);
        }

        internal static bool IsCurrentUserLive2DSectionName(string viewName, Live2DSectionKind sectionKind)
        {
            if (string.IsNullOrWhiteSpace(viewName))
            {
                return false;
            }

            // The base name is recomputed from Environment.UserName on every call, so a name only
            // matches for the user running the process.
            string baseName = sectionKind == Live2DSectionKind.NorthSouth
                ? ComputeNSSectionBaseName()
                : ComputeEWSectionBaseName();
            return MatchesLiveNamePattern(viewName, baseName);
        }

        internal static bool IsCurrentUserLive3DSectionName(string viewName)
        {
            if (string.IsNullOrWhiteSpace(viewName))
            {
                return false;
            }

            return MatchesLiveNamePattern(viewName, Compute3DSectionBaseName());
        }

        /// <summary>
        /// Returns null both when no matching view exists and when the first matching view is not a
        /// ViewSection, because the as cast yields null for other view types.
        /// </summary>
        internal static Autodesk.Revit.DB.ViewSection FindLive2DSection(Document doc, Live2DSectionKind sectionKind)
        {
            return FindLive2DView(doc, sectionKind) as Autodesk.Revit.DB.ViewSection;
        }

        internal static Autodesk.Revit.DB.View3D FindLive3DSection(Document doc)
        {
            return FindLive3DView(doc) as Autodesk.Revit.DB.View3D;
        }

        /// <summary>
        /// Picks the plan name used as the live view suffix: the preferred view when it is a floor
        /// or ceiling plan, otherwise the view stored in ViewSync.LastActivePlanViewId if it still
        /// resolves to a plan, otherwise an empty string, which makes the Compute*Name methods
        /// return the bare base name.
        /// </summary>
        internal static string ResolvePlanContextViewName(Document doc, View preferredView)
        {
            if (IsPlanView(preferredView))
            {
                return preferredView.Name;
            }

            if (doc == null || ViewSync.LastActivePlanViewId == null || ViewSync.LastActivePlanViewId == ElementId.InvalidElementId)
            {
                return string.Empty;
            }

            // The stored id may point at a deleted view or a non-plan view; the as cast and
            // IsPlanView turn both cases into an empty name.
            View lastActiveView = doc.GetElement(ViewSync.LastActivePlanViewId) as View;
            return IsPlanView(lastActiveView) ? lastActiveView.Name : string.Empty;
        }

        private static bool IsPlanView(View view)
        {
            if (view == null)
            {
                return false;
            }

            // Only floor and ceiling plans count; area plans, structural plans and every other
            // view type return false.
            return view.ViewType == ViewType.FloorPlan || view.ViewType == ViewType.CeilingPlan;
        }

        /// <summary>
        /// The three base names differ only in prefix and direction suffix, each built from the
        /// sanitized OS user name; an empty user name becomes the segment User.
        /// </summary>
        private static string ComputeNSSectionBaseName()
        {
            return TwoDPrefix + SanitizeNameSegment(Environment.UserName) + "_NS";
        }

        private static string ComputeEWSectionBaseName()
        {
            return TwoDPrefix + SanitizeNameSegment(Environment.UserName) + "_EW";
        }

        private static string Compute3DSectionBaseName()
        {
            return ThreeDPrefix + SanitizeNameSegment(Environment.UserName);
        }

        /// <summary>
        /// Appends an underscore and the sanitized plan name to the base; a null or blank plan name
        /// returns the base unchanged, e.g. base Work_3D_User with plan A/B gives Work_3D_User_A_B.
        /// </summary>
        private static string ComposeLiveViewName(string baseName, string planViewName)
        {
            if (string.IsNullOrWhiteSpace(planViewName))
            {
                return baseName;
            }

            string sanitizedPlanName = SanitizeNameSegment(planViewName);
            if (string.IsNullOrWhiteSpace(sanitizedPlanName))
            {
                return baseName;
            }

            return baseName + "_" + sanitizedPlanName;
        }

        /// <summary>
        /// Case-insensitive match on either the exact base name or the base followed by an
        /// underscore and any suffix, so Work_2D_User_NS_Level 2 matches while Work_2D_User_NSX
        /// does not. Because any plan suffix is accepted, the finders treat a view made for one
        /// plan as the live view for every plan.
        /// </summary>
        private static bool MatchesLiveNamePattern(string candidateName, string baseName)
        {
            // Backward-compatible match for legacy names without plan suffix.
            if (string.Equals(candidateName, baseName, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            // Per-plan names are always baseName + "_<PlanViewName>".
            return candidateName.StartsWith(baseName + "_", StringComparison.OrdinalIgnoreCase);
        }

        // MARK: - Stale section detection

        public static bool NeedsLive2DSectionRecreate(
            Document doc,
            Live2DSectionKind sectionKind,
            double planTopZ,
            double planBottomZ,
            out string reason)
        {
            // Returns true with a reason when this kind of section should be deleted and
            // recreated: no document, no matching view, a matching view that is not a section, an
            // origin far from the plan's mid elevation, or an oversized crop box. A false result
            // leaves reason empty.
            reason = string.Empty;
            if (doc == null)
            {
                reason = "Document is null.";
                return true;
            }

            View live2DView = FindLive2DView(doc, sectionKind);
            var section = live2DView as Autodesk.Revit.DB.ViewSection;

            // A non-section view holding the live name also counts as needing a recreate, and its
            // view type goes into the reason.
            if (section == null)
            {
                reason = live2DView == null
                    ? "Section view does not exist."
                    : $"Found non-section view type '{live2DView.ViewType}'.";
                return true;
            }

            // Example: planTopZ 12 and planBottomZ 0 give a mid Z of 6; a section whose origin
            // sits at Z 250 is 244 ft away, above the 200 ft tolerance, so it is reported stale.
            double expectedMidZ = (planTopZ + planBottomZ) / 2.0;
            double originDeltaZ = Math.Abs(section.Origin.Z - expectedMidZ);
            if (originDeltaZ > LegacySectionOriginZToleranceFt)
            {
                reason = $"Section origin Z delta is {originDeltaZ:F2}ft from plan mid Z {expectedMidZ:F2}.";
                return true;
            }

            var cropBox = section.CropBox;
            if (cropBox != null)
            {
                // Absolute values are compared so both directions count: a crop MinY of -600 or a
                // MaxY of 520 exceeds 500 and triggers a recreate, while a box within ±500 passes.
                double localYMin = Math.Abs(cropBox.Min.Y);
                double localYMax = Math.Abs(cropBox.Max.Y);
                if (localYMin > LegacyCropLocalYLimitFt || localYMax > LegacyCropLocalYLimitFt)
                {
                    reason = $"Crop local Y extents look legacy/stale: MinY={cropBox.Min.Y:F2}, MaxY={cropBox.Max.Y:F2}.";
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Creates or updates both 2D sections from one shared geometry, so the model bounding box
        /// is computed once and both cut planes come from the same extents. Returns without changes
        /// when there is no document or no section view type.
        /// </summary>
        public static void EnsureLive2DSectionsExist(
            Document doc,
            string nsTemplateName,
            string ewTemplateName,
            double planTopZ,
            double planBottomZ,
            string planViewName = "")
        {
            if (doc == null)
            {
                return;
            }

            if (!TryResolveLive2DSectionCreationContext(doc, planTopZ, planBottomZ, out ElementId sectionTypeId, out SectionGeometry geom))
            {
                return;
            }

            // NS is handled before EW and exceptions are not caught here, so an exception from the
            // NS call skips the EW call.
            EnsureLive2DSectionExistsCore(doc, Live2DSectionKind.NorthSouth, nsTemplateName, sectionTypeId, geom, planViewName);
            EnsureLive2DSectionExistsCore(doc, Live2DSectionKind.EastWest, ewTemplateName, sectionTypeId, geom, planViewName);
        }

        /// <summary>
        /// Single-kind form of EnsureLive2DSectionsExist; returns the section found or created, or
        /// null when there is no document, no section view type, or a non-section view already
        /// holds the name.
        /// </summary>
        public static ViewSection EnsureLive2DSectionExists(
            Document doc,
            Live2DSectionKind sectionKind,
            string templateName,
            double planTopZ,
            double planBottomZ,
            string planViewName = "")
        {
            if (doc == null)
            {
                return null;
            }

            if (!TryResolveLive2DSectionCreationContext(doc, planTopZ, planBottomZ, out ElementId sectionTypeId, out SectionGeometry geom))
            {
                return null;
            }

            return EnsureLive2DSectionExistsCore(doc, sectionKind, templateName, sectionTypeId, geom, planViewName);
        }

        /// <summary>
        /// Returns the current user's 3D live view after giving it the requested template or source
        /// settings. The fast path keeps the existing view and camera; otherwise the old view is
        /// deleted and replaced by a duplicate of a same-named 3D view or a new isometric view,
        /// whose camera and section box are then restored or framed on the model. Returns null when
        /// no document is given or no 3D view family type exists.
        /// </summary>
        public static View3D EnsureLive3DSectionExists(
            Document doc,
            string sourceName,
            string planViewName = "")
        {
            if (doc == null)
            {
                return null;
            }

            string viewName = Compute3DSectionName(planViewName);
            // The finder matches the user's 3D prefix with any plan suffix, so a view made for
            // another plan is reused and renamed to viewName.
            View3D existing = FindLive3DSection(doc);

            // Fast path: if an existing view already has the target template (borrow-by-name),
            // update it in-place — apply template, rename, return with no camera changes.
            if (existing != null
                && TryUpdateLive3DViewInPlace(doc, existing, sourceName))
            {
                // The case-insensitive compare skips renaming a view whose name differs only by
                // letter case.
                if (!string.Equals(existing.Name, viewName, StringComparison.OrdinalIgnoreCase))
                {
                    RenameView(existing, viewName);
                }

                ViewSyncLog.Info($"[ViewSync][LiveSection] 3D section '{viewName}' updated in-place, source='{sourceName}'.");
                return existing;
            }

            // Preserve the user's camera + section box so our template-driven
            // recreate doesn't reset the view to an arbitrary orientation.
            Autodesk.Revit.DB.ViewOrientation3D? preservedOrientation = null;
            Autodesk.Revit.DB.BoundingBoxXYZ? preservedSectionBox = null;
            // Both snapshots stay null when there is no existing view, which later selects
            // SetInitial3DSectionBox instead of a restore.
            if (existing != null)
            {
                TrySnapshotLive3DViewState(existing, out preservedOrientation, out preservedSectionBox);

                // A failed delete is logged and the method carries on. The new view may then
                // collide by name, and RenameView silently keeps the name Revit gave it. The name
                // and id are read first, since a deleted view can no longer give them.
                string existingName = existing.Name;
                ElementId existingId = existing.Id;
                try
                {
                    doc.Delete(existingId);
                    ViewSyncLog.Info($"[ViewSync][LiveSection] Deleted existing 3D section '{existingName}' (Id={existingId}) for recreate.");
                }
                catch (Exception deleteEx)
                {
                    ViewSyncLog.Info($"[ViewSync][LiveSection] Could not delete existing 3D section '{existingName}' during recreate: {deleteEx.Message}");
                }
            }

            // A same-named non-template 3D view is copied first so its graphic settings carry
            // over; no template is applied on this path.
            View3D view3D = TryDuplicateExisting3DView(doc, sourceName, viewName);
            if (view3D == null)
            {
                // Reached when sourceName is empty, (None), a template name, the name of a non-3D
                // view, no view at all, or when duplication failed; the first 3D view family type
                // in the collector is used.
                ElementId threeDFamilyTypeId = GetThreeDViewFamilyTypeId(doc);
                if (threeDFamilyTypeId == ElementId.InvalidElementId)
                {
                    ViewSyncLog.Info("[ViewSync][LiveSection] No 3D ViewFamilyType found in document.");
                    return null;
                }

                // ApplyTemplate then resolves sourceName as a template or borrows the template of
                // a same-named view, clearing it otherwise.
                view3D = View3D.CreateIsometric(doc, threeDFamilyTypeId);
                RenameView(view3D, viewName);
                ApplyTemplate(doc, view3D, sourceName);
            }

            // Restore the user's camera and section box if we snapshotted them;
            // otherwise frame the model with an initial section box.
            if (preservedOrientation != null || preservedSectionBox != null)
            {
                // When only the orientation was captured, TryRestoreLive3DViewState still falls
                // back to SetInitial3DSectionBox, so the view ends with a section box whenever a
                // model bounding box is available.
                TryRestoreLive3DViewState(doc, view3D, preservedOrientation, preservedSectionBox);
            }
            else
            {
                SetInitial3DSectionBox(doc, view3D);
            }

            ViewSyncLog.Info($"[ViewSync][LiveSection] Created 3D section '{viewName}' source='{sourceName}' " +
                             $"(cameraRestored={preservedOrientation != null}).");
            return view3D;
        }

        /// <summary>
        /// When the source name resolves to an existing non-template 3D view,
        /// duplicate that view so the new 3D view inherits its visibility and
        /// graphic settings. Returns null if no such view exists (so the caller can
        /// fall through to the regular Create + ApplyTemplate path) or duplication fails.
        /// </summary>
        private static View3D TryDuplicateExisting3DView(Document doc, string sourceName, string targetName)
        {
            // Empty and (None) mean no source view, so the caller goes straight to
            // CreateIsometric.
            if (string.IsNullOrEmpty(sourceName) || sourceName == NoneSelection)
            {
                return null;
            }

            // Only non-template 3D views qualify, and the first case-insensitive name match wins
            // if several share the name.
            View3D sourceView = new FilteredElementCollector(doc).OfClass(typeof(View3D))
                .Cast<View3D>()
                .FirstOrDefault(v => !v.IsTemplate
                    && string.Equals(v.Name, sourceName, StringComparison.OrdinalIgnoreCase));

            if (sourceView == null)
            {
                return null;
            }

            try
            {
                // ViewDuplicateOption.Duplicate copies the view and its settings without
                // view-specific detailing; the returned id is resolved through the document to
                // reach the View3D.
                ElementId dupId = sourceView.Duplicate(ViewDuplicateOption.Duplicate);
                View3D dup = doc.GetElement(dupId) as View3D;
                if (dup == null)
                {
                    ViewSyncLog.Info($"[ViewSync][LiveSection] Duplicate of '{sourceName}' returned null element.");
                    return null;
                }

                // RenameView swallows a collision, so the duplicate may keep Revit's generated
                // name.
                RenameView(dup, targetName);
                ViewSyncLog.Info($"[ViewSync][LiveSection] Duplicated existing 3D view '{sourceName}' as '{targetName}' " +
                                 $"(Id={dup.Id}). All visibility/graphic settings inherited.");
                return dup;
            }
            catch (Exception ex)
            {
                ViewSyncLog.Info($"[ViewSync][LiveSection] Could not duplicate '{sourceName}': {ex.Message} — falling back to CreateIsometric.");
                return null;
            }
        }

        // MARK: - View overrides

        /// <summary>
        /// Applies a line color + weight projection override to both live 2D sections
        /// in every non-template floor plan and ceiling plan view in the document.
        /// </summary>
        public static void ApplyLiveSectionOverridesInAllPlanViews(
            Document doc,
            int color2DArgb,
            int lineWeight2D)
        {
            if (doc == null)
            {
                return;
            }

            // Both sections are looked up by the user's name pattern; either may be absent, and
            // only the present ones receive overrides.
            var nsSection = FindLive2DSection(doc, Live2DSectionKind.NorthSouth);
            var ewSection = FindLive2DSection(doc, Live2DSectionKind.EastWest);
            if (nsSection == null && ewSection == null)
            {
                return;
            }

            // One override object serves every view: the ARGB value is reduced to RGB and the
            // weight is clamped to 1..16 before building it.
            var overrideSettings = BuildOverride(ToRevitColor(color2DArgb), ClampLineWeight(lineWeight2D));
            // The log shows only the RGB part, e.g. 0xFF336699 prints as #336699.
            ViewSyncLog.Info($"[ViewSync][LiveSection] Applying overrides: " +
                             $"NS={nsSection?.Name ?? "<not found>"} " +
                             $"EW={ewSection?.Name ?? "<not found>"} " +
                             $"color=#{(color2DArgb & 0xFFFFFF):X6} weight={lineWeight2D}");

            int viewsProcessed = 0;
            int overridesFailed = 0;

            // Templates are skipped and overrides are set on each real floor and ceiling plan; all
            // other view types keep the sections' default graphics.
            foreach (var view in new FilteredElementCollector(doc).OfClass(typeof(View))
                .Cast<View>()
                .Where(v => !v.IsTemplate && (v.ViewType == ViewType.FloorPlan || v.ViewType == ViewType.CeilingPlan)))
            {
                if (nsSection != null)
                {
                    // Failures are counted through the ref parameter and logged per view, so one
                    // rejected override does not stop the loop.
                    TrySetElementOverride(view, nsSection.Id, overrideSettings, ref overridesFailed);
                }

                if (ewSection != null)
                {
                    TrySetElementOverride(view, ewSection.Id, overrideSettings, ref overridesFailed);
                }

                viewsProcessed++;
            }

            ViewSyncLog.Info($"[ViewSync][LiveSection] Overrides applied to {viewsProcessed} plan view(s). " +
                             $"Failures={overridesFailed}.");
        }

        /// <summary>
        /// Only the projection line color and weight are set; every other override stays at its
        /// default.
        /// </summary>
        private static OverrideGraphicSettings BuildOverride(
            Autodesk.Revit.DB.Color color,
            int lineWeight)
        {
            var ogs = new OverrideGraphicSettings();
            ogs.SetProjectionLineColor(color);
            ogs.SetProjectionLineWeight(lineWeight);
            return ogs;
        }

        /// <summary>
        /// Wraps View.SetElementOverrides so a view that refuses the override increments
        /// failureCount instead of throwing.
        /// </summary>
        private static void TrySetElementOverride(
            View planView,
            ElementId elementId,
            OverrideGraphicSettings ogs,
            ref int failureCount)
        {
            try
            {
                planView.SetElementOverrides(elementId, ogs);
            }
            catch (Exception ex)
            {
                failureCount++;
                ViewSyncLog.Info($"[ViewSync][LiveSection] Override failed in '{planView.Name}' " +
                                 $"ElementId={elementId}: {ex.Message}");
            }
        }

        /// <summary>
        /// Takes the low three bytes as RGB and drops alpha, e.g. 0xFF336699 gives r=0x33 (51),
        /// g=0x66 (102), b=0x99 (153).
        /// </summary>
        private static Autodesk.Revit.DB.Color ToRevitColor(int argb)
        {
            byte r = (byte)((argb >> 16) & 0xFF);
            byte g = (byte)((argb >> 8) & 0xFF);
            byte b = (byte)(argb & 0xFF);
            return new Autodesk.Revit.DB.Color(r, g, b);
        }

        /// <summary>
        /// Keeps the weight inside 1..16: 0 becomes 1, 20 becomes 16, 5 stays 5.
        /// </summary>
        private static int ClampLineWeight(int weight)
        {
            return Math.Max(1, Math.Min(16, weight));
        }

        // MARK: - Delete

        /// <summary>
        /// Deletes the current user's live section views (if the corresponding
        /// delete flag is true).
        /// </summary>
        public static void DeleteLiveSections(Document doc, bool delete2D, bool delete3D)
        {
            if (doc == null)
            {
                return;
            }

            // Each kind is looked up and deleted separately; only the first matching view of each
            // kind is removed, unlike DeleteAllCurrentUserLiveViews, which removes every match.
            if (delete2D)
            {
                DeleteLive2DSection(doc, Live2DSectionKind.NorthSouth);
                DeleteLive2DSection(doc, Live2DSectionKind.EastWest);
            }

            if (delete3D)
            {
                // FindLive3DView returns the first non-template 3D view matching the user's 3D
                // name pattern.
                View view = FindLive3DView(doc);
                if (view != null)
                {
                    DeleteViewById(doc, view.Id, view.Name);
                }
            }
        }

        /// <summary>
        /// Cleanup: deletes every working live view owned by the current user
        /// (all 2D and/or 3D views, depending on the flags), including views left
        /// over from a prior session. Returns the number of views deleted.
        /// </summary>
        public static int DeleteAllCurrentUserLiveViews(Document doc, bool delete2D, bool delete3D)
        {
            if (doc == null)
            {
                return 0;
            }

            // Every matching id is collected first, so deletion happens only after the collectors
            // have been fully enumerated.
            var idsToDelete = new List<ElementId>();

            if (delete2D)
            {
                foreach (Autodesk.Revit.DB.View view in new Autodesk.Revit.DB.FilteredElementCollector(doc)
                    .OfClass(typeof(Autodesk.Revit.DB.View))
                    .Cast<Autodesk.Revit.DB.View>()
                    .Where(v => !v.IsTemplate && IsCurrentUserLive2DSectionName(v.Name)))
                {
                    // Guards against null or invalid ids before they reach doc.Delete.
                    if (view != null && view.Id != null && view.Id != ElementId.InvalidElementId)
                    {
                        idsToDelete.Add(view.Id);
                    }
                }
            }

            if (delete3D)
            {
                foreach (Autodesk.Revit.DB.View3D view3D in new Autodesk.Revit.DB.FilteredElementCollector(doc)
                    .OfClass(typeof(Autodesk.Revit.DB.View3D))
                    .Cast<Autodesk.Revit.DB.View3D>()
                    .Where(v => !v.IsTemplate && IsCurrentUserLive3DSectionName(v.Name)))
                {
                    if (view3D != null && view3D.Id != null && view3D.Id != ElementId.InvalidElementId)
                    {
                        idsToDelete.Add(view3D.Id);
                    }
                }
            }

            // Ids are keyed by their string form, so an id listed twice is deleted and counted
            // once.
            var uniqueKeys = new HashSet<string>(StringComparer.Ordinal);
            int deletedCount = 0;

            foreach (ElementId id in idsToDelete)
            {
                string key = id.ToString();
                if (!uniqueKeys.Add(key))
                {
                    continue;
                }

                // The name is read before deletion because a deleted element can no longer be
                // looked up; the id string is logged instead when the element is not a View.
                string viewName = (doc.GetElement(id) as View)?.Name ?? id.ToString();

                // A failed delete is logged and skipped; deletedCount only counts successes.
                try
                {
                    doc.Delete(id);
                    deletedCount++;
                    ViewSyncLog.Info($"[ViewSync][LiveSection] Deleted working live view '{viewName}' (Id={id}).");
                }
                catch (Exception ex)
                {
                    ViewSyncLog.Info($"[ViewSync][LiveSection] Could not delete working live view '{viewName}' (Id={id}): {ex.Message}");
                }
            }

            ViewSyncLog.Info($"[ViewSync][LiveSection] DeleteAllCurrentUserLiveViews completed. " +
                             $"Delete2D={delete2D}, Delete3D={delete3D}, DeletedCount={deletedCount}.");

            return deletedCount;
        }

        /// <summary>
        /// Removes the first view matching the given kind's name pattern, whatever its view type,
        /// since FindLive2DView does not filter on ViewSection.
        /// </summary>
        public static void DeleteLive2DSection(Document doc, Live2DSectionKind sectionKind)
        {
            if (doc == null)
            {
                return;
            }

            switch (sectionKind)
            {
                case Live2DSectionKind.NorthSouth:
                {
                    View nsView = FindLive2DView(doc, Live2DSectionKind.NorthSouth);
                    if (nsView != null)
                    {
                        DeleteViewById(doc, nsView.Id, nsView.Name);
                    }

                    break;
                }
                case Live2DSectionKind.EastWest:
                {
                    View ewView = FindLive2DView(doc, Live2DSectionKind.EastWest);
                    if (ewView != null)
                    {
                        DeleteViewById(doc, ewView.Id, ewView.Name);
                    }

                    break;
                }
                default:
                    // Reached only for enum values other than NorthSouth and EastWest, such as
                    // (Live2DSectionKind)2.
                    throw new ArgumentOutOfRangeException(nameof(sectionKind), sectionKind, "Unsupported 2D section kind.");
            }
        }

        // MARK: - Private helpers

        /// <summary>
        /// Attempt to update an existing 3D view in-place (apply template, rename,
        /// verify) instead of deleting and recreating. Returns true when success.
        ///
        /// Works when no source is selected, when the source is a real View Template,
        /// or when the source is a view that has a template. When sourceName resolves
        /// to a view without a template, in-place update isn't possible — fall back to recreate.
        /// </summary>
        private static bool TryUpdateLive3DViewInPlace(Document doc, View3D existingView, string sourceName)
        {
            // Empty or (None) clears the template and counts as success; a false result makes
            // EnsureLive3DSectionExists delete and recreate the view.
            if (string.IsNullOrEmpty(sourceName) || sourceName == NoneSelection)
            {
                existingView.ViewTemplateId = ElementId.InvalidElementId;
                ViewSyncLog.Info($"[ViewSync][LiveSection] In-place update: cleared template on '{existingView.Name}'.");
                return true;
            }

            // Templates are searched first, so a template and a view sharing sourceName resolve to
            // the template.
            View foundTemplate = new FilteredElementCollector(doc).OfClass(typeof(View))
                .Cast<View>()
                .FirstOrDefault(v => v.IsTemplate
                    && string.Equals(v.Name, sourceName, StringComparison.OrdinalIgnoreCase));

            if (foundTemplate != null)
            {
                existingView.ViewTemplateId = foundTemplate.Id;
                ViewSyncLog.Info($"[ViewSync][LiveSection] In-place update: applied template '{sourceName}' " +
                                 $"to '{existingView.Name}'.");
                return true;
            }

            // Any view type qualifies here, not only 3D views, so a floor plan's template can be
            // borrowed for the 3D view.
            View foundSourceView = new FilteredElementCollector(doc).OfClass(typeof(View))
                .Cast<View>()
                .FirstOrDefault(v => !v.IsTemplate
                    && string.Equals(v.Name, sourceName, StringComparison.OrdinalIgnoreCase));

            if (foundSourceView != null && foundSourceView.ViewTemplateId != ElementId.InvalidElementId)
            {
                existingView.ViewTemplateId = foundSourceView.ViewTemplateId;
                ViewSyncLog.Info($"[ViewSync][LiveSection] In-place update: borrowed template from '{sourceName}' " +
                                 $"for '{existingView.Name}'.");
                return true;
            }

            // Reached when sourceName names a view with no template or matches nothing at all;
            // both cases lead to recreation.
            ViewSyncLog.Info($"[ViewSync][LiveSection] In-place update not possible for '{sourceName}' " +
                             $"(no template; full duplication required).");
            return false;
        }

        /// <summary>
        /// Snapshot the 3D camera orientation AND section box so the user
        /// doesn't lose their framed view just because we deleted + recreated the
        /// underlying Revit view to pick up a new template. We capture both before
        /// deletion and put them back after.
        /// </summary>
        private static void TrySnapshotLive3DViewState(
            View3D view,
            out Autodesk.Revit.DB.ViewOrientation3D? orientation,
            out Autodesk.Revit.DB.BoundingBoxXYZ? sectionBox)
        {
            // Both outputs start null so a failed read leaves that part unrestored; the two reads
            // are independent, so a failed orientation read still allows the section box snapshot.
            orientation = null;
            sectionBox = null;

            try
            {
                orientation = view.GetOrientation();
                ViewSyncLog.Info($"[ViewSync][LiveSection] Snapshotted 3D camera: " +
                                 $"Eye=({orientation.EyePosition.X:F2},{orientation.EyePosition.Y:F2},{orientation.EyePosition.Z:F2}).");
            }
            catch (Exception ex)
            {
                ViewSyncLog.Info($"[ViewSync][LiveSection] Could not snapshot 3D orientation: {ex.Message}");
            }

            try
            {
                // An inactive section box is not captured, so the recreated view receives the
                // initial model-framing box instead.
                if (view.IsSectionBoxActive)
                {
                    sectionBox = view.GetSectionBox();
                    ViewSyncLog.Info($"[ViewSync][LiveSection] Snapshotted section box: " +
                                     $"Min=({sectionBox.Min.X:F2},{sectionBox.Min.Y:F2},{sectionBox.Min.Z:F2}) " +
                                     $"Max=({sectionBox.Max.X:F2},{sectionBox.Max.Y:F2},{sectionBox.Max.Z:F2}).");
                }
            }
            catch (Exception ex)
            {
                ViewSyncLog.Info($"[ViewSync][LiveSection] Could not snapshot section box: {ex.Message}");
            }
        }

        /// <summary>
        /// Applies each captured part in its own try so one failure does not block the other, then
        /// frames the model with SetInitial3DSectionBox whenever no section box was restored.
        /// </summary>
        private static void TryRestoreLive3DViewState(
            Document doc,
            View3D view3D,
            Autodesk.Revit.DB.ViewOrientation3D? orientation,
            Autodesk.Revit.DB.BoundingBoxXYZ? sectionBox)
        {
            bool restoredOrientation = false;
            bool restoredSectionBox = false;

            if (orientation != null)
            {
                try
                {
                    view3D.SetOrientation(orientation);
                    restoredOrientation = true;
                }
                catch (Exception ex)
                {
                    ViewSyncLog.Info($"[ViewSync][LiveSection] Could not restore orientation: {ex.Message}");
                }
            }

            if (sectionBox != null)
            {
                try
                {
                    view3D.SetSectionBox(sectionBox);
                    // The box is switched on because the snapshot was only taken from an active
                    // box.
                    view3D.IsSectionBoxActive = true;
                    restoredSectionBox = true;
                }
                catch (Exception ex)
                {
                    ViewSyncLog.Info($"[ViewSync][LiveSection] Could not restore section box: {ex.Message}");
                }
            }

            ViewSyncLog.Info($"[ViewSync][LiveSection] State restore: " +
                             $"orientationRestored={restoredOrientation} sectionBoxRestored={restoredSectionBox}.");

            if (!restoredSectionBox)
            {
                SetInitial3DSectionBox(doc, view3D);
            }
        }

        private static bool TryResolveLive2DSectionCreationContext(
            Document doc,
            double planTopZ,
            double planBottomZ,
            out ElementId sectionTypeId,
            out SectionGeometry geom)
        {
            // The first Section view family type is used; without one, false is returned and no
            // geometry is derived.
            sectionTypeId = GetSectionViewFamilyTypeId(doc);
            geom = default;

            if (sectionTypeId == ElementId.InvalidElementId)
            {
                return false;
            }

            // Recomputing here refreshes CachedModelBoundingBox; a null box is passed on and
            // DeriveSectionGeometry then uses the fixed fallback extents.
            BoundingBoxXYZ modelBBox = ComputeModelBoundingBox(doc);
            geom = DeriveSectionGeometry(modelBBox, planTopZ, planBottomZ);

            ViewSyncLog.Info($"[ViewSync][LiveSection] 2D section geometry: " +
                             $"Origin=({geom.OriginX:F2},{geom.OriginY:F2},{geom.BaseZ:F2}) " +
                             $"NSHalfWidth={geom.NSHalfWidth:F2} EWHalfWidth={geom.EWHalfWidth:F2} " +
                             $"Height={geom.Height:F2} NSDepth={geom.NSDepth:F2} EWDepth={geom.EWDepth:F2} " +
                             $"PlanTopZ={planTopZ:F2} PlanBottomZ={planBottomZ:F2}");
            // These logs turn the local box into world terms: with center X 100 and NS half-width
            // 110 the NS section spans X -10 to 210, and with cut Y -10 and depth 120 its far clip
            // lies at Y 110.
            ViewSyncLog.Info($"[ViewSync][LiveSection] NS section world extents: " +
                             $"HorizontalX=[{geom.OriginX - geom.NSHalfWidth:F2}, {geom.OriginX + geom.NSHalfWidth:F2}] " +
                             $"CutPlaneY={geom.NSSectionOriginY:F2} FarClipY={geom.NSSectionOriginY + geom.NSDepth:F2} " +
                             $"VerticalZ=[{geom.BaseZ:F2}, {geom.BaseZ + geom.Height:F2}]");
            ViewSyncLog.Info($"[ViewSync][LiveSection] EW section world extents: " +
                             $"HorizontalY=[{geom.OriginY - geom.EWHalfWidth:F2}, {geom.OriginY + geom.EWHalfWidth:F2}] " +
                             $"CutPlaneX={geom.EWSectionOriginX:F2} FarClipX={geom.EWSectionOriginX + geom.EWDepth:F2} " +
                             $"VerticalZ=[{geom.BaseZ:F2}, {geom.BaseZ + geom.Height:F2}]");
            return true;
        }

        /// <summary>
        /// Maps the kind to its plan-specific name and section box and hands both to
        /// EnsureSectionExists; the box is built even when an existing section is reused and the
        /// box goes unused.
        /// </summary>
        private static ViewSection EnsureLive2DSectionExistsCore(
            Document doc,
            Live2DSectionKind sectionKind,
            string templateName,
            ElementId sectionTypeId,
            SectionGeometry geom,
            string planViewName)
        {
            switch (sectionKind)
            {
                case Live2DSectionKind.NorthSouth:
                    return EnsureSectionExists(
                        doc,
                        sectionKind,
                        ComputeNSSectionName(planViewName),
                        sectionTypeId,
                        BuildNSSectionBox(geom),
                        templateName);
                case Live2DSectionKind.EastWest:
                    return EnsureSectionExists(
                        doc,
                        sectionKind,
                        ComputeEWSectionName(planViewName),
                        sectionTypeId,
                        BuildEWSectionBox(geom),
                        templateName);
                default:
                    throw new ArgumentOutOfRangeException(nameof(sectionKind), sectionKind, "Unsupported 2D section kind.");
            }
        }

        /// <summary>
        /// An existing section matching the kind is renamed and re-templated but keeps its current
        /// geometry; the passed box is used only when a new section is created, so new geometry
        /// takes effect only after the old section is deleted. A non-section view holding the name
        /// blocks creation and returns null.
        /// </summary>
        private static ViewSection EnsureSectionExists(
            Document doc,
            Live2DSectionKind sectionKind,
            string viewName,
            ElementId sectionTypeId,
            BoundingBoxXYZ sectionBox,
            string templateName)
        {
            View live2DView = FindLive2DView(doc, sectionKind);
            var sectionView = live2DView as Autodesk.Revit.DB.ViewSection;

            if (sectionView != null)
            {
                // Renaming moves a section made for one plan onto the name for the current plan.
                if (!string.Equals(sectionView.Name, viewName, StringComparison.OrdinalIgnoreCase))
                {
                    RenameView(sectionView, viewName);
                }

                ApplyTemplate(doc, sectionView, templateName);
                ViewSyncLog.Info($"[ViewSync][LiveSection] Updated 2D section in-place '{viewName}' template='{templateName}' " +
                                 $"ViewId={sectionView.Id}.");
                return sectionView;
            }

            if (live2DView != null)
            {
                ViewSyncLog.Info($"[ViewSync][LiveSection] Cannot create 2D section '{viewName}': existing view with same name " +
                                 $"is type {live2DView.ViewType} (Id={live2DView.Id}).");
                return null;
            }

            Transform transform = sectionBox.Transform;
            ViewSyncLog.Info($"[ViewSync][LiveSection] CREATE '{viewName}' INPUT box: " +
                             $"Origin=({transform.Origin.X:F4},{transform.Origin.Y:F4},{transform.Origin.Z:F4}) " +
                             $"BasisX=({transform.BasisX.X:F4},{transform.BasisX.Y:F4},{transform.BasisX.Z:F4}) " +
                             $"BasisY=({transform.BasisY.X:F4},{transform.BasisY.Y:F4},{transform.BasisY.Z:F4}) " +
                             $"BasisZ=({transform.BasisZ.X:F4},{transform.BasisZ.Y:F4},{transform.BasisZ.Z:F4}) " +
                             $"Min=({sectionBox.Min.X:F4},{sectionBox.Min.Y:F4},{sectionBox.Min.Z:F4}) " +
                             $"Max=({sectionBox.Max.X:F4},{sectionBox.Max.Y:F4},{sectionBox.Max.Z:F4})");

            // The section is created from the box, then renamed. A name collision leaves Revit's
            // default name. The requested template replaces any default one; without one the
            // template is cleared.
            var section = Autodesk.Revit.DB.ViewSection.CreateSection(doc, sectionTypeId, sectionBox);
            RenameView(section, viewName);
            ApplyTemplate(doc, section, templateName);

            // Log what Revit actually created — compare with what we asked for.
            try
            {
                // Reading back can throw, so the whole diagnostic block is guarded and a failure
                // only logs; the created section is returned either way.
                var resultCrop = section.CropBox;
                Transform resultTransform = resultCrop?.Transform;
                ViewSyncLog.Info($"[ViewSync][LiveSection] CREATE '{viewName}' RESULT: " +
                                 $"ViewDir=({section.ViewDirection.X:F4},{section.ViewDirection.Y:F4},{section.ViewDirection.Z:F4}) " +
                                 $"Right=({section.RightDirection.X:F4},{section.RightDirection.Y:F4},{section.RightDirection.Z:F4}) " +
                                 $"Up=({section.UpDirection.X:F4},{section.UpDirection.Y:F4},{section.UpDirection.Z:F4}) " +
                                 $"Origin=({section.Origin.X:F4},{section.Origin.Y:F4},{section.Origin.Z:F4}) " +
                                 $"CropActive={section.CropBoxActive}");
                if (resultTransform != null)
                {
                    ViewSyncLog.Info($"[ViewSync][LiveSection] CREATE '{viewName}' CROPBOX: " +
                                     $"TOrig=({resultTransform.Origin.X:F4},{resultTransform.Origin.Y:F4},{resultTransform.Origin.Z:F4}) " +
                                     $"TBX=({resultTransform.BasisX.X:F4},{resultTransform.BasisX.Y:F4},{resultTransform.BasisX.Z:F4}) " +
                                     $"TBY=({resultTransform.BasisY.X:F4},{resultTransform.BasisY.Y:F4},{resultTransform.BasisY.Z:F4}) " +
                                     $"TBZ=({resultTransform.BasisZ.X:F4},{resultTransform.BasisZ.Y:F4},{resultTransform.BasisZ.Z:F4}) " +
                                     $"Min=({resultCrop.Min.X:F4},{resultCrop.Min.Y:F4},{resultCrop.Min.Z:F4}) " +
                                     $"Max=({resultCrop.Max.X:F4},{resultCrop.Max.Y:F4},{resultCrop.Max.Z:F4})");
                }
                else
                {
                    ViewSyncLog.Info($"[ViewSync][LiveSection] CREATE '{viewName}' CROPBOX: null — view has no crop box.");
                }
            }
            catch (Exception logEx)
            {
                ViewSyncLog.Info($"[ViewSync][LiveSection] CREATE '{viewName}' RESULT read-back failed: {logEx.Message}");
            }

            ViewSyncLog.Info($"[ViewSync][LiveSection] Created 2D section '{viewName}' template='{templateName}' " +
                             $"ViewId={section.Id}.");
            return section;
        }

        /// <summary>
        /// Skips null and invalid ids; a delete that Revit rejects is logged instead of thrown.
        /// </summary>
        private static void DeleteViewById(Document doc, ElementId viewId, string viewNameForLog)
        {
            if (viewId == null || viewId == ElementId.InvalidElementId)
            {
                return;
            }

            try
            {
                doc.Delete(viewId);
                ViewSyncLog.Info($"[ViewSync][LiveSection] Deleted view '{viewNameForLog}' (Id={viewId}).");
            }
            catch (Exception ex)
            {
                ViewSyncLog.Info($"[ViewSync][LiveSection] Could not delete '{viewNameForLog}': {ex.Message}");
            }
        }

        /// <summary>
        /// Scans all views, not only sections, and returns the first non-template match; callers
        /// cast the result to ViewSection and handle a mismatch themselves.
        /// </summary>
        private static View FindLive2DView(Document doc, Live2DSectionKind sectionKind)
        {
            if (doc == null)
            {
                return null;
            }

            return new Autodesk.Revit.DB.FilteredElementCollector(doc)
                .OfClass(typeof(Autodesk.Revit.DB.View))
                .Cast<Autodesk.Revit.DB.View>()
                .FirstOrDefault(v => !v.IsTemplate && IsCurrentUserLive2DSectionName(v.Name, sectionKind));
        }

        /// <summary>
        /// Limited to View3D elements, so a 2D view carrying a 3D-style name is never returned.
        /// </summary>
        private static View FindLive3DView(Document doc)
        {
            if (doc == null)
            {
                return null;
            }

            return new Autodesk.Revit.DB.FilteredElementCollector(doc)
                .OfClass(typeof(Autodesk.Revit.DB.View3D))
                .Cast<Autodesk.Revit.DB.View3D>()
                .FirstOrDefault(v => !v.IsTemplate && IsCurrentUserLive3DSectionName(v.Name));
        }

        /// <summary>
        /// Case-insensitive first match among non-template views of any type; templates with the
        /// same name are ignored.
        /// </summary>
        private static View FindViewByName(Document doc, string viewName)
        {
            return new FilteredElementCollector(doc)
                .OfClass(typeof(View))
                .Cast<View>()
                .FirstOrDefault(v => !v.IsTemplate
                    && string.Equals(v.Name, viewName, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Any exception from setting Name is swallowed, so callers cannot tell whether the rename
        /// took effect.
        /// </summary>
        private static void RenameView(View view, string name)
        {
            try
            {
                view.Name = name;
            }
            catch (Exception)
            {
                // Name collision – view will keep whatever name Revit assigned
            }
        }

        /// <summary>
        /// Every path writes ViewTemplateId: a template named sourceName is applied, a same-named
        /// non-template view lends its template, and empty, (None), a view without a template, or
        /// an unknown name clear it. Whatever template the view had before is therefore replaced or
        /// removed.
        /// </summary>
        private static void ApplyTemplate(Document doc, View view, string sourceName)
        {
            if (string.IsNullOrEmpty(sourceName) || sourceName == NoneSelection)
            {
                view.ViewTemplateId = ElementId.InvalidElementId;
                ViewSyncLog.Info($"[ViewSync][LiveSection] No template applied to '{view.Name}'.");
                return;
            }

            View foundTemplate = new FilteredElementCollector(doc).OfClass(typeof(View))
                .Cast<View>()
                .FirstOrDefault(v => v.IsTemplate && string.Equals(v.Name, sourceName, StringComparison.OrdinalIgnoreCase));

            if (foundTemplate != null)
            {
                view.ViewTemplateId = foundTemplate.Id;
                ViewSyncLog.Info($"[ViewSync][LiveSection] Applied template '{sourceName}' to '{view.Name}'.");
                return;
            }

            View foundSourceView = new FilteredElementCollector(doc).OfClass(typeof(View))
                .Cast<View>()
                .FirstOrDefault(v => !v.IsTemplate && string.Equals(v.Name, sourceName, StringComparison.OrdinalIgnoreCase));

            if (foundSourceView != null)
            {
                if (foundSourceView.ViewTemplateId != ElementId.InvalidElementId)
                {
                    view.ViewTemplateId = foundSourceView.ViewTemplateId;
                    ViewSyncLog.Info($"[ViewSync][LiveSection] Borrowed template from existing view '{sourceName}' for '{view.Name}'.");
                    return;
                }

                view.ViewTemplateId = ElementId.InvalidElementId;
                ViewSyncLog.Info($"[ViewSync][LiveSection] Existing view '{sourceName}' has no template; cleared template on '{view.Name}'.");
                return;
            }

            view.ViewTemplateId = ElementId.InvalidElementId;
            ViewSyncLog.Info($"[ViewSync][LiveSection] Source '{sourceName}' not found as template or view — cleared template on '{view.Name}'.");
        }

        /// <summary>
        /// Returns the first section view family type found, or InvalidElementId when the document
        /// has none; callers test for InvalidElementId rather than null.
        /// </summary>
        private static ElementId GetSectionViewFamilyTypeId(Document doc)
        {
            return new FilteredElementCollector(doc).OfClass(typeof(ViewFamilyType))
                .Cast<ViewFamilyType>()
                .FirstOrDefault(t => t.ViewFamily == ViewFamily.Section)?.Id ?? ElementId.InvalidElementId;
        }

        /// <summary>
        /// Same lookup for the three-dimensional family; EnsureLive3DSectionExists stops and
        /// returns null when this yields InvalidElementId.
        /// </summary>
        private static ElementId GetThreeDViewFamilyTypeId(Document doc)
        {
            return new FilteredElementCollector(doc).OfClass(typeof(ViewFamilyType))
                .Cast<ViewFamilyType>()
                .FirstOrDefault(t => t.ViewFamily == ViewFamily.ThreeDimensional)?.Id ?? ElementId.InvalidElementId;
        }

        /// <summary>
        /// Returns the project base elevation = elevation of the lowest level in the document.
        /// This is the universal fallback reference for Z coordinates when the section view
        /// is not bound to any specific plan level (e.g., on a 3D view).
        /// </summary>
        private static double GetBaseElevation(Document doc)
        {
            // Orders every level by ProjectElevation and returns the lowest, e.g. levels at -12, 0
            // and 14 give -12; a document with no levels yields 0.0.
            return new FilteredElementCollector(doc).OfClass(typeof(Level))
                .Cast<Level>()
                .OrderBy(l => l.ProjectElevation)
                .FirstOrDefault()?.ProjectElevation ?? 0.0;
        }

        // MARK: - Dynamic geometry helpers

        /// <summary>
        /// Invalidates the shared GeometryUtils document bounds cache, then returns the
        /// combined model bounding box of the document and stores it in CachedModelBoundingBox.
        /// </summary>
        private static BoundingBoxXYZ ComputeModelBoundingBox(Document doc)
        {
            // The shared bounds cache is cleared first so each call reflects the model as it is
            // now, then the result, including null, replaces CachedModelBoundingBox.
            GeometryUtils.InvalidateDocumentBoundsCache();
            var result = GeometryUtils.GetDocumentModelBounds(doc);
            CachedModelBoundingBox = result;
            if (result != null)
            {
                ViewSyncLog.Info($"[ViewSync][LiveSection] ModelBBox: " +
                                 $"Min=({result.Min.X:F2},{result.Min.Y:F2},{result.Min.Z:F2}) " +
                                 $"Max=({result.Max.X:F2},{result.Max.Y:F2},{result.Max.Z:F2}) " +
                                 $"Extents=({result.Max.X - result.Min.X:F2}W x {result.Max.Y - result.Min.Y:F2}D x {result.Max.Z - result.Min.Z:F2}H ft)");
            }
            else
            {
                ViewSyncLog.Info("[ViewSync][LiveSection] ComputeModelBoundingBox: no model elements found — returning null.");
            }
            return result;
        }

        /// <summary>
        /// World-space inputs for both section boxes in feet: a center (OriginX, OriginY), a base
        /// elevation and height shared by both sections, a half-width and depth per direction, and
        /// the cut-plane coordinate each direction substitutes for its center.
        /// </summary>
        private struct SectionGeometry
        {
            public double OriginX;
            public double OriginY;
            public double BaseZ;
            public double Height;
            public double NSHalfWidth;
            public double EWHalfWidth;
            public double NSDepth;
            public double EWDepth;
            public double NSSectionOriginY;   // cut plane Y for the NS section (model min Y - margin)
            public double EWSectionOriginX;   // cut plane X for the EW section (model min X - margin)
        }

        /// <summary>
        /// The vertical range is the same for both sections and in both branches: from planBottomZ
        /// - 10 upward by planHeight + 20.
        /// </summary>
        private static SectionGeometry DeriveSectionGeometry(
            BoundingBoxXYZ modelBBox,
            double planTopZ,
            double planBottomZ)
        {
            double planHeight = planTopZ - planBottomZ;
            // Heights under 1 ft, including negative ones when planTopZ is below planBottomZ, are
            // replaced by 40 ft.
            if (planHeight < MinimumGuideHalfExtentFt)
            {
                planHeight = DefaultHeightFt;
            }

            // Without a model box the sections are centered on the world origin with 100 ft
            // half-widths and cut planes at -100, so they cover about ±100 ft in X and Y.
            if (modelBBox == null)
            {
                return new SectionGeometry
                {
                    OriginX = 0,
                    OriginY = 0,
                    BaseZ = planBottomZ - SectionMarginFt,
                    NSHalfWidth = DefaultHalfWidthFt,
                    EWHalfWidth = DefaultHalfWidthFt,
                    Height = planHeight + SectionMarginFt * 2,
                    NSDepth = DefaultDepthFt,
                    EWDepth = DefaultDepthFt,
                    NSSectionOriginY = -DefaultDepthFt / 2,
                    EWSectionOriginX = -DefaultDepthFt / 2
                };
            }

            // Example: model X 0..200 and Y 0..100 give width 200 and depth 100.
            double modelWidth = modelBBox.Max.X - modelBBox.Min.X;
            double modelDepth = modelBBox.Max.Y - modelBBox.Min.Y;

            // Cut planes sit just outside the model's minimum Y / X extents.
            double nsCutY = modelBBox.Min.Y - SectionMarginFt;
            double ewCutX = modelBBox.Min.X - SectionMarginFt;
            // Continuing the example with plan 0..12: center (100, 50), BaseZ -10, Height 32, NS
            // half-width 110, EW half-width 55, NS depth 100 + 10 + 10 = 120 from cut Y -10, EW
            // depth 200 + 10 + 10 = 220 from cut X -10.
            return new SectionGeometry
            {
                OriginX = (modelBBox.Min.X + modelBBox.Max.X) / 2,
                OriginY = (modelBBox.Min.Y + modelBBox.Max.Y) / 2,
                BaseZ = planBottomZ - SectionMarginFt,
                NSHalfWidth = (modelWidth / 2) * 1.1,
                EWHalfWidth = (modelDepth / 2) * 1.1,
                Height = planHeight + (SectionMarginFt * 2),
                NSDepth = modelBBox.Max.Y - nsCutY + SectionMarginFt, // far clip beyond the model's max Y
                EWDepth = modelBBox.Max.X - ewCutX + SectionMarginFt, // far clip beyond the model's max X
                NSSectionOriginY = nsCutY,
                EWSectionOriginX = ewCutX
            };
        }

        /// <summary>
        /// Sets a sensible initial section box on a newly created 3D view.
        /// Covers the model bounding box plus 10-ft margin on all sides.
        /// </summary>
        private static void SetInitial3DSectionBox(Document doc, View3D view3D)
        {
            // Recomputes the model box on each call, which also refreshes CachedModelBoundingBox;
            // with no model box the view's section box is left as it is.
            BoundingBoxXYZ modelBBox = ComputeModelBoundingBox(doc);
            if (modelBBox == null)
            {
                return;
            }

            // The box grows by 10 ft on every side, e.g. model min (0,0,0) and max (200,100,40)
            // give (-10,-10,-10) to (210,110,50).
            var sectionBox = new BoundingBoxXYZ();
            sectionBox.Min = new XYZ(
                modelBBox.Min.X - SectionMarginFt,
                modelBBox.Min.Y - SectionMarginFt,
                modelBBox.Min.Z - SectionMarginFt);
            sectionBox.Max = new XYZ(
                modelBBox.Max.X + SectionMarginFt,
                modelBBox.Max.Y + SectionMarginFt,
                modelBBox.Max.Z + SectionMarginFt);

            view3D.SetSectionBox(sectionBox);
            view3D.IsSectionBoxActive = true;

            ViewSyncLog.Info($"[ViewSync][LiveSection] 3D initial section box: " +
                             $"Min=({sectionBox.Min.X:F2},{sectionBox.Min.Y:F2},{sectionBox.Min.Z:F2}) " +
                             $"Max=({sectionBox.Max.X:F2},{sectionBox.Max.Y:F2},{sectionBox.Max.Z:F2}) " +
                             $"Size=({sectionBox.Max.X - sectionBox.Min.X:F2}W x {sectionBox.Max.Y - sectionBox.Min.Y:F2}D x {sectionBox.Max.Z - sectionBox.Min.Z:F2}H ft)");
        }

        /// <summary>
        /// Creates (or replaces) two detail lines in the user's plan view
        /// showing where the live NS/EW section cut lines are, and the extent each extends.
        ///
        ///   NS line: from (center.X - halfExtent, center.Y, planZ) to (center.X + halfExtent, center.Y, planZ)
        ///   EW line: from (center.X, center.Y - halfExtent, planZ) to (center.X, center.Y + halfExtent, planZ)
        ///
        /// Style follows the given line color/weight. Lines are tracked per view so they can be
        /// replaced on subsequent updates or removed via DeleteAllSectionCutLines.
        /// </summary>
        public static void UpdateSectionCutLinesForPlanView(
            Document doc,
            ViewPlan planView,
            XYZ planCenter,           // building center in world ft
            double xHalfRange,        // X half-extent: NS indicator horizontal extent
            double yHalfRange,        // Y half-extent: EW indicator horizontal extent
            int colorArgb,
            int lineWeight)
        {
            // Null inputs return with nothing deleted or drawn; the line positions come only from
            // these arguments and the view's level, not from SectionGeometry.
            if (doc == null || planView == null || planCenter == null)
            {
                return;
            }

            ElementId viewId = planView.Id;
            // Old lines are removed before new ones are made, so repeated calls leave at most one
            // NS and one EW line tracked per view.
            DeleteCutLinesForView(doc, viewId);

            // Negative ranges are made positive and tiny ones raised to 1 ft, e.g. -0.3 becomes
            // 1.0 and -25 becomes 25, so Line.CreateBound always gets two points at least 2 ft
            // apart.
            double halfX = Math.Max(Math.Abs(xHalfRange), MinimumGuideHalfExtentFt);
            double halfY = Math.Max(Math.Abs(yHalfRange), MinimumGuideHalfExtentFt);
            // A plan without an associated level draws at Z 0.
            double planZ = planView.GenLevel?.ProjectElevation ?? 0.0;
            var ogs = BuildOverride(ToRevitColor(colorArgb), ClampLineWeight(lineWeight));

            // ── NS section: line along X at center Y ──
            try
            {
                // Each line has its own try, so if one fails the other is still drawn; a failed
                // line leaves no dictionary entry for that direction.
                var nsStart = new XYZ(planCenter.X - halfX, planCenter.Y, planZ);
                var nsEnd = new XYZ(planCenter.X + halfX, planCenter.Y, planZ);
                var nsLine = Line.CreateBound(nsStart, nsEnd);
                var nsDetail = doc.Create.NewDetailCurve(planView, nsLine);
                planView.SetElementOverrides(nsDetail.Id, ogs);
                // Recording the id lets the next call or DeleteAllSectionCutLines remove this
                // exact curve.
                _nsCutLineByViewId[viewId] = nsDetail.Id;
                ViewSyncLog.Info($"[ViewSync][LiveSection] NS indicator in '{planView.Name}': " +
                                 $"Y={planCenter.Y:F2} halfExtent={halfX:F2} planZ={planZ:F2} Id={nsDetail.Id}");
            }
            catch (Exception ex)
            {
                ViewSyncLog.Info($"[ViewSync][LiveSection] NS indicator creation failed in '{planView.Name}': {ex.Message}");
            }

            // ── EW section: line along Y at center X ──
            try
            {
                var ewStart = new XYZ(planCenter.X, planCenter.Y - halfY, planZ);
                var ewEnd = new XYZ(planCenter.X, planCenter.Y + halfY, planZ);
                var ewLine = Line.CreateBound(ewStart, ewEnd);
                var ewDetail = doc.Create.NewDetailCurve(planView, ewLine);
                planView.SetElementOverrides(ewDetail.Id, ogs);
                _ewCutLineByViewId[viewId] = ewDetail.Id;
                ViewSyncLog.Info($"[ViewSync][LiveSection] EW indicator in '{planView.Name}': " +
                                 $"X={planCenter.X:F2} halfExtent={halfY:F2} planZ={planZ:F2} Id={ewDetail.Id}");
            }
            catch (Exception ex)
            {
                ViewSyncLog.Info($"[ViewSync][LiveSection] EW indicator creation failed in '{planView.Name}': {ex.Message}");
            }
        }

        /// <summary>Deletes all section cut-indicator lines from every plan view and clears state.</summary>
        public static void DeleteAllSectionCutLines(Document doc)
        {
            if (doc == null)
            {
                return;
            }

            // The key set is copied with ToList because DeleteCutLinesForView removes entries, and
            // changing a Dictionary while enumerating its keys throws InvalidOperationException.
            // Union covers views that hold only one of the two lines.
            foreach (var viewId in _nsCutLineByViewId.Keys.Union(_ewCutLineByViewId.Keys).ToList())
            {
                DeleteCutLinesForView(doc, viewId);
            }

            ViewSyncLog.Info("[ViewSync][LiveSection] All NS/EW section cut indicator lines deleted.");
        }

        private static void DeleteCutLinesForView(Document doc, ElementId viewId)
        {
            // The entry is removed even if the delete fails, so an element Revit refused to delete
            // is no longer tracked.
            if (_nsCutLineByViewId.TryGetValue(viewId, out ElementId nsId))
            {
                TryDeleteElement(doc, nsId);
                _nsCutLineByViewId.Remove(viewId);
            }

            if (_ewCutLineByViewId.TryGetValue(viewId, out ElementId ewId))
            {
                TryDeleteElement(doc, ewId);
                _ewCutLineByViewId.Remove(viewId);
            }
        }

        /// <summary>
        /// Logs instead of throwing so one bad id does not stop the caller's loop.
        /// </summary>
        private static void TryDeleteElement(Document doc, ElementId id)
        {
            if (id == null || id == ElementId.InvalidElementId)
            {
                return;
            }

            try
            {
                doc.Delete(id);
            }
            catch (Exception ex)
            {
                ViewSyncLog.Info($"[ViewSync][LiveSection] TryDeleteElement {id}: {ex.Message}");
            }
        }

        /// <summary>
        /// Static maps from plan view id to the detail curve id of that view's indicator line; they
        /// live for the process and are changed only by UpdateSectionCutLinesForPlanView and
        /// DeleteCutLinesForView.
        /// </summary>
        private static readonly Dictionary<ElementId, ElementId> _nsCutLineByViewId = new Dictionary<ElementId, ElementId>();
        private static readonly Dictionary<ElementId, ElementId> _ewCutLineByViewId = new Dictionary<ElementId, ElementId>();

        // Section box for the NS section: BasisX = -X, BasisY = +Z, BasisZ = +Y,
        // so the section cuts perpendicular to the Y axis (north-south direction).
        // The cut plane is placed at the model's minimum Y minus the 10 ft margin.
        private static BoundingBoxXYZ BuildNSSectionBox(SectionGeometry g)
        {
            // SectionGeometry is a struct, so this assignment makes a copy, and moving its OriginY
            // to the cut plane leaves g unchanged.
            var cutPlaneGeometry = g; cutPlaneGeometry.OriginY = g.NSSectionOriginY;
            var t = Transform.Identity;
            // This basis is right-handed too: (-1,0,0) × (0,0,1) = (0,1,0), equal to BasisZ, so
            // local Z, along which the depth is measured, runs toward +Y where the far clip is
            // computed.
            t.BasisX = XYZ.BasisX.Negate();
            t.BasisY = XYZ.BasisZ;
            t.BasisZ = XYZ.BasisY;
            return BuildLive2DSectionBox(cutPlaneGeometry, t, g.NSHalfWidth, g.NSDepth);
        }

        // Section box for the EW section: BasisX = +Y, BasisY = +Z, BasisZ = +X,
        // a right-handed transform that cuts perpendicular to the X axis.
        // The cut plane is placed at the model's minimum X minus the 10 ft margin.
        private static BoundingBoxXYZ BuildEWSectionBox(SectionGeometry g)
        {
            // Same copy rule: only the copy's OriginX moves to the EW cut plane, while OriginY
            // stays at the model's center Y.
            var cutPlaneGeometry = g; cutPlaneGeometry.OriginX = g.EWSectionOriginX;
            var t = Transform.Identity;
            // This basis is also right-handed. (0,1,0) × (0,0,1) = (1,0,0), which equals BasisZ.
            // The view looks along +X from the cut plane, and local Z runs towards the model's
            // max X, where the far clip is computed.
            t.BasisX = XYZ.BasisY;
            t.BasisY = XYZ.BasisZ;
            t.BasisZ = XYZ.BasisX;
            return BuildLive2DSectionBox(cutPlaneGeometry, t, g.EWHalfWidth, g.EWDepth);
        }

        // Min/Max are in the box's local coordinates: local X spans ±halfWidth,
        // local Y (mapped to world Z via BasisY) spans the section height,
        // local Z spans the view depth from the cut plane.
        private static BoundingBoxXYZ BuildLive2DSectionBox(SectionGeometry g, Transform transform, double halfWidth, double depth)
        {
            // The origin is the cut-plane point at the base elevation, e.g. NS (100, -10, -10) in
            // the running example; it is written onto the transform passed in.
            transform.Origin = new XYZ(g.OriginX, g.OriginY, g.BaseZ);
            return new BoundingBoxXYZ
            {
                Transform = transform,
                Min = new XYZ(-halfWidth, 0.0, 0.0),
                Max = new XYZ(halfWidth, g.Height, depth)
            };
        }

        /// <summary>
        /// Null or empty input becomes User, so a name segment is never empty; whitespace-only
        /// input is returned unchanged.
        /// </summary>
        private static string SanitizeNameSegment(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return "User";
            }

            // Each of these 15 characters becomes an underscore, e.g. Level 1: Main becomes Level
            // 1_ Main and A/B becomes A_B; every other character, including spaces, is kept.
            char[] invalidChars = new char[] { '\\', '/', '{', '}', '[', ']', '|', ';', '?', '`', '<', '>', '"', '*', ':' };
            string sanitized = value;

            foreach (char invalidChar in invalidChars)
            {
                sanitized = sanitized.Replace(invalidChar, '_');
            }

            return sanitized;
        }
    }
}
