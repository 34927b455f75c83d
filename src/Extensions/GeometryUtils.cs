/*
 * Geometry helpers for view syncing: a model-wide bounding box and recentring of zoom corners. The
 * bounds are scanned once and kept in a static cache shared across documents until
 * InvalidateDocumentBoundsCache clears it, so callers must invalidate when the model or the active
 * document changes. During the scan each element passes the topography test and the outlier test
 * before its box is merged. Corner recentring takes the centre of the active view's two corners
 * and rebuilds another view's corners around it, keeping that view's own size.
 */
using Autodesk.Revit.DB;
using System;
using System.Collections.Generic;

namespace ViewSync.Extensions
{
    internal static class GeometryUtils
    {
        /// <summary>
        /// Static rather than per document: a second document gets the first one's bounds until the
        /// cache is invalidated.
        /// </summary>
        private static BoundingBoxXYZ _cachedDocumentBounds;
        /// <summary>
        /// Any element box wider, deeper or taller than this many feet is skipped as an outlier;
        /// for example, a box 2500 ft across in X is dropped.
        /// </summary>
        private const double MaxReasonableElementExtentFt = 2000.0;

        /// <summary>
        /// Returns a document-wide model bounding box built from elements that can safely report geometry.
        /// This excludes topography and other categories that frequently fail in bulk bounds queries.
        /// </summary>
        internal static BoundingBoxXYZ GetDocumentModelBounds(Document doc)
        {
            // A null scan result is not cached, so a document with no usable elements is rescanned
            // on every call.
            if (_cachedDocumentBounds != null)
                return _cachedDocumentBounds;

            _cachedDocumentBounds = ScanDocumentModelBounds(doc);
            return _cachedDocumentBounds;
        }

        internal static void InvalidateDocumentBoundsCache()
        {
            _cachedDocumentBounds = null;
        }

        private static BoundingBoxXYZ ScanDocumentModelBounds(Document doc)
        {
            if (doc == null)
                return null;

            // Min starts at MaxValue and max at MinValue so the first accepted box sets all six
            // values.
            double minX = double.MaxValue, minY = double.MaxValue, minZ = double.MaxValue;
            double maxX = double.MinValue, maxY = double.MinValue, maxZ = double.MinValue;
            var found = false;

            var collector = new FilteredElementCollector(doc)
                .WhereElementIsNotElementType();

            foreach (var elem in collector.ToElements())
            {
                var category = elem.Category;
                if (category == null || category.CategoryType != CategoryType.Model)
                    continue;

                if (CategoryLooksLikeTopography(category))
                    continue;

                if (elem is RevitLinkInstance)
                    continue;

                var bb = elem.get_BoundingBox(null);
                // Boxes with inverted X or Y ranges are treated as empty and skipped; Z is not
                // checked here.
                if (bb == null || bb.Min.X > bb.Max.X || bb.Min.Y > bb.Max.Y)
                    continue;

                if (BoundingBoxIsOutlier(bb))
                    continue;

                minX = Math.Min(minX, bb.Min.X);
                minY = Math.Min(minY, bb.Min.Y);
                minZ = Math.Min(minZ, bb.Min.Z);
                maxX = Math.Max(maxX, bb.Max.X);
                maxY = Math.Max(maxY, bb.Max.Y);
                maxZ = Math.Max(maxZ, bb.Max.Z);
                found = true;
            }

            // Null when no element passed the filters, so callers must handle a missing bounds
            // box.
            if (!found)
                return null;

            return new BoundingBoxXYZ
            {
                Min = new XYZ(minX, minY, minZ),
                Max = new XYZ(maxX, maxY, maxZ)
            };
        }

        internal static bool BoundingBoxIsOutlier(this BoundingBoxXYZ bb)
        {
            if (bb == null)
                return false;

            return (bb.Max.X - bb.Min.X) > MaxReasonableElementExtentFt
                || (bb.Max.Y - bb.Min.Y) > MaxReasonableElementExtentFt
                || (bb.Max.Z - bb.Min.Z) > MaxReasonableElementExtentFt;
        }

        internal static bool CategoryLooksLikeTopography(Category category)
        {
            if (category == null)
                return false;

            long categoryId = GetCategoryIdAsLong(category.Id);
            // Built-in categories have negative ids that fit in an int, so only those are cast to
            // BuiltInCategory; positive ids, and ids that failed to parse (0), go straight to the
            // name check.
            if (categoryId < 0 && categoryId >= int.MinValue)
            {
                var builtIn = (BuiltInCategory)(int)categoryId;
                if (builtIn == BuiltInCategory.OST_Topography)
                    return true;

                // Matching on the enum name also catches built-in categories other than
                // OST_Topography, such as those whose name contains toposolid.
                var builtInName = builtIn.ToString();
                if (!string.IsNullOrWhiteSpace(builtInName)
                    && (builtInName.IndexOf("topograph", StringComparison.OrdinalIgnoreCase) >= 0
                        || builtInName.IndexOf("toposolid", StringComparison.OrdinalIgnoreCase) >= 0))
                {
                    return true;
                }
            }

            if (!string.IsNullOrWhiteSpace(category.Name)
                && (category.Name.IndexOf("topograph", StringComparison.OrdinalIgnoreCase) >= 0
                    || category.Name.IndexOf("toposolid", StringComparison.OrdinalIgnoreCase) >= 0))
            {
                return true;
            }

            return false;
        }

        private static long GetCategoryIdAsLong(ElementId elementId)
        {
            if (elementId == null)
                return 0;

            // Reads the id through its string form; a string that fails to parse yields 0, which
            // the caller treats as not built-in.
            return long.TryParse(elementId.ToString(), out long idValue) ? idValue : 0;
        }

        //Corners for Syncing Corners to match Active View
        /// <summary>
        /// Returns two corners that keep this view's X and Y extents (and its corner Z values),
        /// but are centred on the center point of the active view's corners.
        /// </summary>
        internal static IList<XYZ> GetCornersBasedOnCenterPoint(IList<XYZ> activeViewRectangle, IList<XYZ> thisViewRectangle)
        {
            XYZ centerPointActive = CenterPoint2d(activeViewRectangle[0], activeViewRectangle[1]);

            // Example: active corners (0,0) and (10,10) give centre (5,5); with this view spanning
            // 4 by 2, the result is (3,4) and (7,6).
            double rangeXthisView = System.Math.Abs(thisViewRectangle[1].X - thisViewRectangle[0].X);
            double rangeYthisView = System.Math.Abs(thisViewRectangle[1].Y - thisViewRectangle[0].Y);

            var newCorner1 = new XYZ(centerPointActive.X - (rangeXthisView / 2), centerPointActive.Y - (rangeYthisView / 2), thisViewRectangle[0].Z);
            var newCorner2 = new XYZ(centerPointActive.X + (rangeXthisView / 2), centerPointActive.Y + (rangeYthisView / 2), thisViewRectangle[1].Z);

            return new List<XYZ>() { newCorner1, newCorner2 };
        }

        //For getting the model equivalent Center Point based on two zoom corners.
        private static XYZ CenterPoint2d(XYZ point1, XYZ point2)
        {
            // Halving each coordinate before adding gives the midpoint; Z is always 0, so callers
            // use only the X and Y of the result.
            double x = (point1.X / 2) + (point2.X / 2);
            double y = (point1.Y / 2) + (point2.Y / 2);
            return new XYZ(x, y, 0);
        }
    }
}
