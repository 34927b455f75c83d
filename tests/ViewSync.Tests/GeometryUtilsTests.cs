/*
 * Checks that the document's model bounds are the per-axis union of ordinary model elements only.
 * Topography, found by built-in category, by a toposolid category and by display name, is left
 * out, as are a linked model instance and a wall longer than 2000 ft in X.
 */
using Autodesk.Revit.DB;
using ViewSync.Extensions;
using Xunit;

namespace ViewSync.Tests
{
    public class GeometryUtilsTests
    {
        private static BoundingBoxXYZ Box(double x0, double y0, double z0, double x1, double y1, double z1) =>
            new BoundingBoxXYZ { Min = new XYZ(x0, y0, z0), Max = new XYZ(x1, y1, z1) };

        [Fact]
        public void DocumentBoundsLeaveOutTopographyLinkedModelsAndOversizedElements()
        {
            var doc = new Document(@"C:\models\site.rvt");
            var walls = new Category(BuiltInCategory.OST_Walls, "Walls", CategoryType.Model);
            doc.AddElement(new Element(walls, Box(0, 0, 0, 100, 60, 12)));
            doc.AddElement(new Element(new Category(BuiltInCategory.OST_Floors, "Floors", CategoryType.Model), Box(-5, 10, -1, 50, 70, 0)));
            // Topography by its built-in category, by a built-in name holding "toposolid", and by display name.
            doc.AddElement(new Element(new Category(BuiltInCategory.OST_Topography, "Topography", CategoryType.Model), Box(-900, -900, -50, 900, 900, 5)));
            doc.AddElement(new Element(new Category(BuiltInCategory.OST_Toposolid, "Toposolids", CategoryType.Model), Box(-800, -800, -40, 800, 800, 4)));
            doc.AddElement(new Element(new Category("Imported Topography", CategoryType.Model), Box(-700, -700, -30, 700, 700, 3)));
            // If the link counted, min X and Y would drop to -300 and max Z would rise to 40.
            doc.AddElement(new RevitLinkInstance(Box(-300, -300, 0, -200, -200, 40)));
            // Wider than 2000 ft in X: an outlier.
            doc.AddElement(new Element(walls, Box(0, 0, 0, 2500, 10, 10)));

            // Clears the cached bounds so the result is built from this document's elements, not
            // kept from an earlier test that shares the static state.
            GeometryUtils.InvalidateDocumentBoundsCache();
            BoundingBoxXYZ bounds = GeometryUtils.GetDocumentModelBounds(doc);

            // Only the wall and the floor count.
            Assert.Equal(new[] { -5.0, 0.0, -1.0 }, new[] { bounds.Min.X, bounds.Min.Y, bounds.Min.Z });
            // Max X 100 and Z 12 come from the wall and max Y 70 from the floor. Min X -5 and Z -1
            // come from the floor and min Y 0 from the wall.
            Assert.Equal(new[] { 100.0, 70.0, 12.0 }, new[] { bounds.Max.X, bounds.Max.Y, bounds.Max.Z });
        }
    }
}
