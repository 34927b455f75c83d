using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Xunit;
using static ViewSync.LiveSectionViewService;

namespace ViewSync.Tests
{
    public class LiveSectionViewServiceTests
    {
        private const Live2DSectionKind NS = Live2DSectionKind.NorthSouth;
        private const Live2DSectionKind EW = Live2DSectionKind.EastWest;

        // The heights LiveSectionModes.Start2D reads from the default plan range on Level 1 (elevation 0):
        // the cut plane (0 + 4) on top, the bottom clip plane (0 + 0) below.
        private const double TopZ = 4.0;
        private const double BottomZ = 0.0;

        // The names' user segment comes from Environment.UserName.
        private static readonly string User = Environment.UserName;

        /// <summary>
        /// Model 0..100 x 0..60 x 0..12 ft, plan "Level 1" at elevation 0, a section type and a 3D type.
        /// </summary>
        private static Document NewModel(out ViewPlan plan, out Element wall)
        {
            var doc = new Document(@"C:\models\tower.rvt");
            var level = doc.AddElement(new Level("Level 1", 0.0));
            plan = doc.AddElement(new ViewPlan("Level 1", level));
            var walls = new Category(BuiltInCategory.OST_Walls, "Walls", CategoryType.Model);
            wall = doc.AddElement(new Element(walls, Box(0, 0, 0, 100, 60, 12)));
            doc.AddElement(new ViewFamilyType("Building Section", ViewFamily.Section));
            doc.AddElement(new ViewFamilyType("3D View", ViewFamily.ThreeDimensional));
            return doc;
        }

        private static BoundingBoxXYZ Box(double x0, double y0, double z0, double x1, double y1, double z1) =>
            new BoundingBoxXYZ { Min = new XYZ(x0, y0, z0), Max = new XYZ(x1, y1, z1) };

        private static void AssertPoint(double x, double y, double z, XYZ actual)
        {
            Assert.True(actual.IsAlmostEqualTo(new XYZ(x, y, z)), $"expected ({x}, {y}, {z}), was {actual}");
        }

        private static List<string> ViewNames(Document doc) =>
            new FilteredElementCollector(doc).OfClass(typeof(View)).Select(v => v.Name).OrderBy(n => n).ToList();

        [Fact]
        public void Live2DSectionsAreCreatedFromTheModelBoundsAndThePlanRange()
        {
            Document doc = NewModel(out ViewPlan plan, out _);
            var template = doc.AddElement(new ViewSection("Live NS", Box(0, 0, 0, 1, 1, 1)) { IsTemplate = true });

            // As RunPendingLive2DCreateStep: the old section is deleted, then the section is ensured under the
            // plan's name (what ResolvePlanContextViewName gives for a plan; it names class ViewSync, so not here).
            DeleteLive2DSection(doc, NS);
            ViewSection ns = EnsureLive2DSectionExists(doc, NS, "Live NS", TopZ, BottomZ, plan.Name);
            ViewSection ew = EnsureLive2DSectionExists(doc, EW, "", TopZ, BottomZ, plan.Name);

            Assert.Equal($"Work_2D_{User}_NS_Level 1", ns.Name);
            Assert.Equal($"Work_2D_{User}_EW_Level 1", ew.Name);
            // The chosen template reaches the new section; without one it has none.
            Assert.Equal(template.Id, ns.ViewTemplateId);
            Assert.Equal(ElementId.InvalidElementId, ew.ViewTemplateId);
            // NS: cut plane at model min Y - 10 = -10, centred on model X 50, base at plan bottom - 10.
            AssertPoint(50, -10, -10, ns.Origin);
            // Local X +-55 (half the width 100, x 1.1); local Y 0..24 (plan height 4 + 2 x 10), so world Z -10..14;
            // the far clip beyond the model's max Y: 60 + 10 = 70.
            BoundingBoxXYZ nsBox = ns.CropBox;
            AssertPoint(105, -10, -10, nsBox.Transform.OfPoint(nsBox.Min));
            AssertPoint(-5, 70, 14, nsBox.Transform.OfPoint(nsBox.Max));
            // EW: cut plane at model min X - 10 = -10, centred on model Y 30, half width 30 x 1.1 = 33.
            AssertPoint(-10, 30, -10, ew.Origin);
            BoundingBoxXYZ ewBox = ew.CropBox;
            AssertPoint(-10, -3, -10, ewBox.Transform.OfPoint(ewBox.Min));
            // The far clip beyond the model's max X: 100 + 10 = 110 (DeriveSectionGeometry's EWDepth).
            AssertPoint(110, 63, 14, ewBox.Transform.OfPoint(ewBox.Max));
        }

        [Fact]
        public void AnExistingSectionIsReusedRenamedForThePlanAndGivenTheTemplate()
        {
            Document doc = NewModel(out _, out _);
            var template = doc.AddElement(new ViewSection("Live NS", Box(0, 0, 0, 1, 1, 1)) { IsTemplate = true });
            ViewSection first = EnsureLive2DSectionExists(doc, NS, "", TopZ, BottomZ, "Level 1");

            ViewSection second = EnsureLive2DSectionExists(doc, NS, "live ns", 16, 12, "Level 2: Roof");

            Assert.Same(first, second);
            Assert.Equal($"Work_2D_{User}_NS_Level 2_ Roof", second.Name);
            Assert.Equal(template.Id, second.ViewTemplateId);
            // The geometry is kept: the base stays at 0 - 10.
            AssertPoint(50, -10, -10, second.Origin);
            Assert.Single(new FilteredElementCollector(doc).OfClass(typeof(ViewSection)).Cast<View>(), v => !v.IsTemplate);
        }

        [Fact]
        public void TheStaleSectionCheckCoversMissingFarOversizedAndNonSectionViews()
        {
            Document doc = NewModel(out _, out _);
            Assert.True(NeedsLive2DSectionRecreate(doc, NS, TopZ, BottomZ, out string reason));
            Assert.Equal("Section view does not exist.", reason);

            ViewSection section = EnsureLive2DSectionExists(doc, NS, "", TopZ, BottomZ, "Level 1");
            // Origin Z -10 against the plan's mid Z: 2 (12 ft off), 190 (200 ft, the limit), 302 (312 ft).
            Assert.False(NeedsLive2DSectionRecreate(doc, NS, TopZ, BottomZ, out _));
            Assert.False(NeedsLive2DSectionRecreate(doc, NS, 200, 180, out _));
            Assert.True(NeedsLive2DSectionRecreate(doc, NS, 304, 300, out _));

            // The worker's recreate: delete, then create at the new plan's heights (base 300 - 10).
            DeleteLive2DSection(doc, NS);
            ViewSection rebuilt = EnsureLive2DSectionExists(doc, NS, "", 304, 300, "Level 1");
            Assert.Null(doc.GetElement(section.Id));
            Assert.Equal(290, rebuilt.Origin.Z, 6);
            Assert.False(NeedsLive2DSectionRecreate(doc, NS, 304, 300, out _));

            // A crop reaching past 500 ft in local Y is stale.
            BoundingBoxXYZ crop = rebuilt.CropBox;
            rebuilt.CropBox = new BoundingBoxXYZ { Min = crop.Min, Max = new XYZ(crop.Max.X, 501, crop.Max.Z) };
            Assert.True(NeedsLive2DSectionRecreate(doc, NS, 304, 300, out reason));
            Assert.StartsWith("Crop local Y extents", reason);

            // A non-section view under the live EW name is reported, and no section is created over it.
            doc.AddElement(new View3D($"Work_2D_{User}_EW_Level 1"));
            Assert.True(NeedsLive2DSectionRecreate(doc, EW, 304, 300, out reason));
            Assert.Equal("Found non-section view type 'ThreeD'.", reason);
            Assert.Null(EnsureLive2DSectionExists(doc, EW, "", 304, 300, "Level 1"));
        }

        [Fact]
        public void TheLive3DViewGetsTheInitialBoxThenIsDuplicatedFromANamed3DViewKeepingItsCamera()
        {
            Document doc = NewModel(out _, out Element wall);

            View3D live = EnsureLive3DSectionExists(doc, "", "Level 1");

            Assert.Equal($"Work_3D_{User}_Level 1", live.Name);
            Assert.True(live.IsSectionBoxActive);
            // The model bounds grown by 10 ft on every side.
            AssertPoint(-10, -10, -10, live.GetSectionBox().Min);
            AssertPoint(110, 70, 22, live.GetSectionBox().Max);

            // The user frames the view, then chooses a plain 3D view (no template) as the source.
            live.SetOrientation(new ViewOrientation3D(new XYZ(0, 0, 100), XYZ.BasisY, XYZ.BasisZ.Negate()));
            live.SetSectionBox(Box(0, 0, 0, 5, 5, 5));
            var source = doc.AddElement(new View3D("Presentation"));
            source.SetElementOverrides(wall.Id, new OverrideGraphicSettings().SetProjectionLineWeight(5));

            View3D rebuilt = EnsureLive3DSectionExists(doc, "Presentation", "Level 1");

            Assert.Null(doc.GetElement(live.Id));
            Assert.NotEqual(source.Id, rebuilt.Id);
            Assert.Equal($"Work_3D_{User}_Level 1", rebuilt.Name);
            Assert.Equal(5, rebuilt.GetElementOverrides(wall.Id).ProjectionLineWeight);
            AssertPoint(0, 0, 100, rebuilt.GetOrientation().EyePosition);
            AssertPoint(5, 5, 5, rebuilt.GetSectionBox().Max);
            Assert.True(rebuilt.IsSectionBoxActive);
        }

        [Fact]
        public void RemovingLiveViewsDeletesAllOfTheCurrentUsersLiveViewsAndNoOther()
        {
            Document doc = NewModel(out _, out _);
            EnsureLive2DSectionsExist(doc, "", "", TopZ, BottomZ, "Level 1");
            doc.AddElement(new ViewSection($"Work_2D_{User}_NS", Box(0, 0, 0, 1, 1, 1)));
            doc.AddElement(new View3D($"Work_3D_{User}_Level 2"));
            var others = new[] { "Work_2D_someone.else_NS_Level 1", "Work_3D_someone.else", $"Work_2D_{User}_NSX", $"Work_3D_{User}X" };
            foreach (string name in others)
            {
                doc.AddElement(new View3D(name));
            }
            doc.AddElement(new View3D($"Work_3D_{User}_Template") { IsTemplate = true });

            Assert.Equal(1, DeleteAllCurrentUserLiveViews(doc, false, true));
            Assert.Equal(3, DeleteAllCurrentUserLiveViews(doc, true, false));

            var expected = others.Concat(new[] { "Level 1", $"Work_3D_{User}_Template" }).OrderBy(n => n).ToList();
            Assert.Equal(expected, ViewNames(doc));
        }

        [Fact]
        public void OverridesAreAppliedToBothSectionsInEveryPlan()
        {
            Document doc = NewModel(out ViewPlan plan, out _);
            var level2 = doc.AddElement(new Level("Level 2", 12));
            var plan2 = doc.AddElement(new ViewPlan("Level 2", level2));
            var ceiling = doc.AddElement(new ViewPlan("Level 1 Ceiling", plan.GenLevel, ViewType.CeilingPlan));
            var planTemplate = doc.AddElement(new ViewPlan("Plan Template", level2) { IsTemplate = true });
            var other3D = doc.AddElement(new View3D("{3D}"));
            EnsureLive2DSectionsExist(doc, "", "", TopZ, BottomZ, "Level 1");
            ElementId[] sectionIds = { FindLive2DSection(doc, NS).Id, FindLive2DSection(doc, EW).Id };

            // Alpha is ignored (0x3366CC: 51, 102, 204); weight 20 is clamped to 16.
            ApplyLiveSectionOverridesInAllPlanViews(doc, unchecked((int)0xFF3366CC), 20);

            foreach (View view in new View[] { plan, plan2, ceiling })
            {
                foreach (ElementId id in sectionIds)
                {
                    OverrideGraphicSettings o = view.GetElementOverrides(id);
                    Assert.Equal(new byte[] { 51, 102, 204 }, new[] { o.ProjectionLineColor.Red, o.ProjectionLineColor.Green, o.ProjectionLineColor.Blue });
                    Assert.Equal(16, o.ProjectionLineWeight);
                }
            }
            Assert.Null(planTemplate.GetElementOverrides(sectionIds[0]).ProjectionLineColor);
            Assert.Null(other3D.GetElementOverrides(sectionIds[0]).ProjectionLineColor);
        }

        [Fact]
        public void CutLinesAreReplacedPerPlanAndAllDeleted()
        {
            Document doc = NewModel(out ViewPlan plan, out _);
            var plan2 = doc.AddElement(new ViewPlan("Level 2", doc.AddElement(new Level("Level 2", 12))));
            int red = 0xFF0000;

            UpdateSectionCutLinesForPlanView(doc, plan, new XYZ(0, 0, 4), 20, 10, red, 3);
            // Replaces the first pair; a half range under 1 ft becomes 1, weight 0 becomes 1.
            UpdateSectionCutLinesForPlanView(doc, plan, new XYZ(50, 30, 4), 20, -0.3, red, 0);
            UpdateSectionCutLinesForPlanView(doc, plan2, new XYZ(50, 30, 16), 5, 5, red, 3);

            List<DetailCurve> lines = new FilteredElementCollector(doc, plan.Id).OfClass(typeof(DetailCurve)).Cast<DetailCurve>().ToList();
            Assert.Equal(2, lines.Count);
            // NS along X at the centre's Y, EW along Y at the centre's X, both at the level's elevation 0.
            AssertPoint(30, 30, 0, lines[0].GeometryCurve.GetEndPoint(0));
            AssertPoint(70, 30, 0, lines[0].GeometryCurve.GetEndPoint(1));
            AssertPoint(50, 29, 0, lines[1].GeometryCurve.GetEndPoint(0));
            AssertPoint(50, 31, 0, lines[1].GeometryCurve.GetEndPoint(1));
            Assert.Equal(1, plan.GetElementOverrides(lines[1].Id).ProjectionLineWeight);
            Assert.Equal(255, plan.GetElementOverrides(lines[1].Id).ProjectionLineColor.Red);
            List<DetailCurve> lines2 = new FilteredElementCollector(doc, plan2.Id).OfClass(typeof(DetailCurve)).Cast<DetailCurve>().ToList();
            Assert.Equal(2, lines2.Count);
            Assert.All(lines2, l => Assert.Equal(12, l.GeometryCurve.GetEndPoint(0).Z));

            DeleteAllSectionCutLines(doc);

            Assert.Empty(new FilteredElementCollector(doc).OfClass(typeof(DetailCurve)));
        }
    }
}
