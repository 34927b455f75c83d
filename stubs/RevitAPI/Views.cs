// Stand-in for the Revit host's API (assembly RevitAPI): written for the ViewSync add-in's build and
// tests from the add-in's own calls. Plain and in memory: views, plans, sections and 3D views.
using System;
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public enum ViewType
    {
        FloorPlan,
        CeilingPlan,
        AreaPlan,
        EngineeringPlan,
        Elevation,
        Section,
        ThreeD
    }

    public enum ViewDuplicateOption
    {
        Duplicate
    }

    /// <summary>
    /// A view's name is unique among the document's views: setting one another view has throws.
    /// </summary>
    public class View : Element
    {
        private string name;
        private ElementId viewTemplateId = ElementId.InvalidElementId;
        private Dictionary<ElementId, OverrideGraphicSettings> overrides = new Dictionary<ElementId, OverrideGraphicSettings>();
        private protected BoundingBoxXYZ cropBox;

        protected View(string name, ViewType viewType)
            : base(new Category(BuiltInCategory.OST_Views, "Views", CategoryType.Annotation), null)
        {
            this.name = name;
            ViewType = viewType;
        }

        public ViewType ViewType { get; }

        /// <summary>
        /// Set by tests to make a view template.
        /// </summary>
        public bool IsTemplate { get; set; }

        /// <summary>
        /// Set by tests to place the view on a sheet; null (no sheet) reads "---".
        /// </summary>
        public string SheetNumber { get; set; }

        public override string Name
        {
            get => IsDeleted ? throw new InvalidOperationException("The view has been deleted.") : name;
            set
            {
                if (string.IsNullOrWhiteSpace(value))
                    throw new ArgumentException("A view name cannot be empty.");
                if (Document != null && Document.IsViewNameTaken(value, this))
                    throw new ArgumentException($"The name '{value}' is already in use by another view.");
                name = value;
            }
        }

        public ElementId ViewTemplateId
        {
            get => viewTemplateId;
            set
            {
                if (value != ElementId.InvalidElementId && !(Document?.GetElement(value) is View template && template.IsTemplate))
                    throw new ArgumentException("The id is not a view template of this document.");
                viewTemplateId = value;
            }
        }

        public virtual XYZ Origin => XYZ.Zero;
        public virtual XYZ ViewDirection => XYZ.BasisZ;
        public virtual XYZ RightDirection => XYZ.BasisX;
        public virtual XYZ UpDirection => XYZ.BasisY;

        /// <summary>
        /// Null for a view without a crop box (plans and 3D views here); Min and Max are local to its Transform.
        /// Once the view has one, setting it takes only Min and Max: the view keeps its own transform.
        /// </summary>
        public BoundingBoxXYZ CropBox
        {
            get => cropBox?.Copy();
            set
            {
                BoundingBoxXYZ.CheckNotEmpty(value, nameof(value));
                cropBox = new BoundingBoxXYZ { Min = value.Min, Max = value.Max, Transform = (cropBox ?? value).Transform.Copy() };
            }
        }

        public bool CropBoxActive { get; set; }

        public override Parameter get_Parameter(BuiltInParameter parameterId) =>
            parameterId == BuiltInParameter.VIEWPORT_SHEET_NUMBER ? new Parameter(SheetNumber ?? "---", null) : null;

        public void SetElementOverrides(ElementId elementId, OverrideGraphicSettings overrideGraphicSettings)
        {
            if (Document?.GetElement(elementId) == null)
                throw new ArgumentException("The element is not in this view's document.", nameof(elementId));
            overrides[elementId] = overrideGraphicSettings ?? throw new ArgumentNullException(nameof(overrideGraphicSettings));
        }

        public OverrideGraphicSettings GetElementOverrides(ElementId elementId) =>
            overrides.TryGetValue(elementId, out OverrideGraphicSettings settings) ? settings : new OverrideGraphicSettings();

        /// <summary>
        /// Adds a copy of this view (same class, settings and overrides) named "&lt;name&gt; Copy n".
        /// </summary>
        public ElementId Duplicate(ViewDuplicateOption duplicateOption)
        {
            if (Document == null || IsTemplate)
                throw new InvalidOperationException("This view cannot be duplicated.");
            var copy = (View)MemberwiseClone();
            copy.overrides = new Dictionary<ElementId, OverrideGraphicSettings>(overrides);
            copy.cropBox = cropBox?.Copy();
            copy.Id = ElementId.InvalidElementId;
            copy.Document = null;
            copy.name = Document.UniqueViewName(name + " Copy ");
            return Document.AddElement(copy).Id;
        }

        internal override void Move(XYZ translation) =>
            throw new ArgumentException("A view cannot be moved by itself; a section moves with its head.");
    }

    public enum PlanViewPlane
    {
        TopClipPlane,
        CutPlane,
        BottomClipPlane,
        ViewDepthPlane
    }

    /// <summary>
    /// For each plane, the level it is measured from and its offset above that level.
    /// </summary>
    public class PlanViewRange
    {
        private readonly Dictionary<PlanViewPlane, ElementId> levels = new Dictionary<PlanViewPlane, ElementId>();
        private readonly Dictionary<PlanViewPlane, double> offsets = new Dictionary<PlanViewPlane, double>();

        public ElementId GetLevelId(PlanViewPlane plane) => levels.TryGetValue(plane, out ElementId id) ? id : ElementId.InvalidElementId;
        public double GetOffset(PlanViewPlane plane) => offsets.TryGetValue(plane, out double offset) ? offset : 0.0;
        public void SetLevelId(PlanViewPlane plane, ElementId levelId) => levels[plane] = levelId;
        public void SetOffset(PlanViewPlane plane, double offset) => offsets[plane] = offset;

        internal PlanViewRange Copy()
        {
            var copy = new PlanViewRange();
            foreach (var pair in levels)
                copy.levels[pair.Key] = pair.Value;
            foreach (var pair in offsets)
                copy.offsets[pair.Key] = pair.Value;
            return copy;
        }
    }

    public class ViewPlan : View
    {
        private PlanViewRange viewRange;

        public ViewPlan(string name, Level genLevel, ViewType viewType = ViewType.FloorPlan)
            : base(name, viewType)
        {
            GenLevel = genLevel;
        }

        public Level GenLevel { get; }

        /// <summary>
        /// Until SetViewRange is called, every plane is on GenLevel: top clip +10 ft, cut plane +4 ft,
        /// bottom clip and view depth +0.
        /// </summary>
        public PlanViewRange GetViewRange()
        {
            if (viewRange != null)
                return viewRange.Copy();
            var range = new PlanViewRange();
            foreach (PlanViewPlane plane in Enum.GetValues(typeof(PlanViewPlane)))
                range.SetLevelId(plane, GenLevel?.Id ?? ElementId.InvalidElementId);
            range.SetOffset(PlanViewPlane.TopClipPlane, 10.0);
            range.SetOffset(PlanViewPlane.CutPlane, 4.0);
            return range;
        }

        public void SetViewRange(PlanViewRange newViewRange) => viewRange = newViewRange.Copy();
    }

    /// <summary>
    /// A section or elevation: its origin and directions follow its crop box's transform (right = BasisX,
    /// up = BasisY, view direction = BasisZ).
    /// </summary>
    public class ViewSection : View
    {
        public ViewSection(string name, BoundingBoxXYZ sectionBox, ViewType viewType = ViewType.Section)
            : base(name, viewType)
        {
            CropBox = sectionBox;
            CropBoxActive = true;
        }

        /// <summary>
        /// Creates a section from the box (named "Section n"), together with its head.
        /// </summary>
        public static ViewSection CreateSection(Document document, ElementId viewFamilyTypeId, BoundingBoxXYZ sectionBox)
        {
            if (!(document.GetElement(viewFamilyTypeId) is ViewFamilyType type) || type.ViewFamily != ViewFamily.Section)
                throw new ArgumentException("The id is not a section view family type.", nameof(viewFamilyTypeId));
            var section = document.AddElement(new ViewSection(document.UniqueViewName("Section "), sectionBox));
            document.AddElement(new SectionHead(section));
            return section;
        }

        public override XYZ Origin => cropBox.Transform.Origin;
        public override XYZ RightDirection => cropBox.Transform.BasisX;
        public override XYZ UpDirection => cropBox.Transform.BasisY;
        public override XYZ ViewDirection => cropBox.Transform.BasisZ;

        internal void MoveWithHead(XYZ translation) => cropBox.Transform.Origin = cropBox.Transform.Origin + translation;

        internal override bool DependsOn(Element other) => (other is SectionHead head && head.View == this) || base.DependsOn(other);
    }

    public class ViewOrientation3D
    {
        public ViewOrientation3D(XYZ eyePosition, XYZ upDirection, XYZ forwardDirection)
        {
            EyePosition = eyePosition;
            UpDirection = upDirection;
            ForwardDirection = forwardDirection;
        }

        public XYZ EyePosition { get; }
        public XYZ UpDirection { get; }
        public XYZ ForwardDirection { get; }
    }

    /// <summary>
    /// A 3D view; new ones look down from the south-east (forward (-1, 1, -1) normalized) and have no section box.
    /// </summary>
    public class View3D : View
    {
        private ViewOrientation3D orientation = new ViewOrientation3D(
            new XYZ(1, -1, 1).Normalize() * 100.0, new XYZ(-1, 1, 2).Normalize(), new XYZ(-1, 1, -1).Normalize());
        private BoundingBoxXYZ sectionBox;

        public View3D(string name)
            : base(name, ViewType.ThreeD)
        {
        }

        public static View3D CreateIsometric(Document document, ElementId viewFamilyTypeId)
        {
            if (!(document.GetElement(viewFamilyTypeId) is ViewFamilyType type) || type.ViewFamily != ViewFamily.ThreeDimensional)
                throw new ArgumentException("The id is not a 3D view family type.", nameof(viewFamilyTypeId));
            return document.AddElement(new View3D(document.UniqueViewName("3D View ")));
        }

        /// <summary>
        /// Settable for tests.
        /// </summary>
        public bool IsLocked { get; set; }

        /// <summary>
        /// Settable for tests.
        /// </summary>
        public bool IsPerspective { get; set; }

        public bool IsSectionBoxActive { get; set; }

        public ViewOrientation3D GetOrientation() => orientation;

        public void SetOrientation(ViewOrientation3D newViewOrientation3D)
        {
            if (IsLocked)
                throw new InvalidOperationException("The view is locked.");
            if (Math.Abs(newViewOrientation3D.UpDirection.DotProduct(newViewOrientation3D.ForwardDirection)) > 1e-6)
                throw new ArgumentException("The up direction must be perpendicular to the forward direction.");
            orientation = newViewOrientation3D;
        }

        /// <summary>
        /// Null until a box has been set.
        /// </summary>
        public BoundingBoxXYZ GetSectionBox() => sectionBox?.Copy();

        public void SetSectionBox(BoundingBoxXYZ boundingBoxXYZ)
        {
            BoundingBoxXYZ.CheckNotEmpty(boundingBoxXYZ, nameof(boundingBoxXYZ));
            sectionBox = boundingBoxXYZ.Copy();
        }

        public override XYZ Origin => orientation.EyePosition;
        public override XYZ ViewDirection => orientation.ForwardDirection.Negate();
        public override XYZ UpDirection => orientation.UpDirection;
        public override XYZ RightDirection => orientation.ForwardDirection.CrossProduct(orientation.UpDirection);
    }

    public class OverrideGraphicSettings
    {
        public Color ProjectionLineColor { get; private set; }
        public int ProjectionLineWeight { get; private set; } = -1;

        public OverrideGraphicSettings SetProjectionLineColor(Color color)
        {
            ProjectionLineColor = color;
            return this;
        }

        public OverrideGraphicSettings SetProjectionLineWeight(int lineWeight)
        {
            if (lineWeight < 1 || lineWeight > 16)
                throw new ArgumentOutOfRangeException(nameof(lineWeight), "A line weight is 1 to 16.");
            ProjectionLineWeight = lineWeight;
            return this;
        }
    }
}
