// Stand-in for the Revit host's API (assembly RevitAPI): written for the ViewSync add-in's build and
// tests from the add-in's own calls. Plain and in memory: elements, their ids, categories and parameters.
using System;
using System.Globalization;

namespace Autodesk.Revit.DB
{
    public class ElementId : IEquatable<ElementId>
    {
        public ElementId(long id)
        {
            Value = id;
        }

        public long Value { get; }

        public static ElementId InvalidElementId { get; } = new ElementId(-1);

        public bool Equals(ElementId other) => !(other is null) && other.Value == Value;
        public override bool Equals(object obj) => Equals(obj as ElementId);
        public override int GetHashCode() => Value.GetHashCode();
        public override string ToString() => Value.ToString(CultureInfo.InvariantCulture);

        public static bool operator ==(ElementId a, ElementId b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(ElementId a, ElementId b) => !(a == b);
    }

    /// <summary>
    /// Built-in categories have negative ids, as the add-in's topography test expects.
    /// </summary>
    public enum BuiltInCategory
    {
        OST_Walls = -2000011,
        OST_Floors = -2000032,
        OST_Topography = -2001340,
        OST_Toposolid = -2001352,
        OST_RvtLinks = -2001220,
        OST_Levels = -2000240,
        OST_Views = -2000279,
        OST_SectionHeads = -2000200,
        OST_Lines = -2000051
    }

    public enum CategoryType
    {
        Model,
        Annotation
    }

    public class Category
    {
        private static long nextCustomId = 1000000;

        public Category(BuiltInCategory builtInCategory, string name, CategoryType categoryType)
            : this(new ElementId((long)builtInCategory), name, categoryType)
        {
        }

        /// <summary>
        /// A category that is not built in: it gets a positive id.
        /// </summary>
        public Category(string name, CategoryType categoryType)
            : this(new ElementId(++nextCustomId), name, categoryType)
        {
        }

        private Category(ElementId id, string name, CategoryType categoryType)
        {
            Id = id;
            Name = name;
            CategoryType = categoryType;
        }

        public ElementId Id { get; }
        public string Name { get; }
        public CategoryType CategoryType { get; }
    }

    public enum BuiltInParameter
    {
        VIEWPORT_SHEET_NUMBER,
        SECTION_VIEW
    }

    public class Parameter
    {
        private readonly string text;
        private readonly ElementId id;

        internal Parameter(string text, ElementId id)
        {
            this.text = text;
            this.id = id ?? ElementId.InvalidElementId;
        }

        public string AsString() => text;
        public ElementId AsElementId() => id;
    }

    /// <summary>
    /// A model element with a category and a box, or the base of the stand-in's other elements.
    /// Document.AddElement gives it its id.
    /// </summary>
    public class Element
    {
        private BoundingBoxXYZ boundingBox;

        public Element(Category category, BoundingBoxXYZ boundingBox)
        {
            Category = category;
            this.boundingBox = boundingBox?.Copy();
        }

        public ElementId Id { get; internal set; } = ElementId.InvalidElementId;
        public Document Document { get; internal set; }
        public Category Category { get; }
        public virtual string Name { get; set; } = string.Empty;

        /// <summary>
        /// Set when the document deletes it; a deleted view's name can no longer be read.
        /// </summary>
        internal bool IsDeleted { get; set; }

        /// <summary>
        /// The view a view-specific element (a detail line) is drawn in; invalid for model elements.
        /// </summary>
        public ElementId OwnerViewId { get; internal set; } = ElementId.InvalidElementId;

        public virtual Parameter get_Parameter(BuiltInParameter parameterId) => null;

        public virtual BoundingBoxXYZ get_BoundingBox(View view) => boundingBox?.Copy();

        internal virtual void Move(XYZ translation)
        {
            if (boundingBox != null)
                boundingBox = new BoundingBoxXYZ { Min = boundingBox.Min + translation, Max = boundingBox.Max + translation };
        }

        /// <summary>
        /// True when deleting the other element deletes this one too.
        /// </summary>
        internal virtual bool DependsOn(Element other) => OwnerViewId == other.Id;
    }

    public class ElementType : Element
    {
        protected ElementType(string name)
            : base(null, null)
        {
            Name = name;
        }
    }

    public class Level : Element
    {
        public Level(string name, double elevation)
            : base(new Category(BuiltInCategory.OST_Levels, "Levels", CategoryType.Annotation), null)
        {
            Name = name;
            Elevation = elevation;
        }

        public double Elevation { get; set; }

        /// <summary>
        /// The stand-in has no project base point, so this equals Elevation.
        /// </summary>
        public double ProjectElevation => Elevation;
    }

    public enum ViewFamily
    {
        Section,
        ThreeDimensional
    }

    public class ViewFamilyType : ElementType
    {
        public ViewFamilyType(string name, ViewFamily viewFamily)
            : base(name)
        {
            ViewFamily = viewFamily;
        }

        public ViewFamily ViewFamily { get; }
    }

    public class RevitLinkInstance : Element
    {
        public RevitLinkInstance(BoundingBoxXYZ boundingBox)
            : base(new Category(BuiltInCategory.OST_RvtLinks, "RVT Links", CategoryType.Model), boundingBox)
        {
        }
    }

    /// <summary>
    /// A line drawn in one view; it has a box only in that view.
    /// </summary>
    public class DetailCurve : Element
    {
        internal DetailCurve(View view, Curve curve)
            : base(new Category(BuiltInCategory.OST_Lines, "Lines", CategoryType.Model), null)
        {
            OwnerViewId = view.Id;
            GeometryCurve = curve;
        }

        public Curve GeometryCurve { get; private set; }

        public override BoundingBoxXYZ get_BoundingBox(View view)
        {
            if (view == null || view.Id != OwnerViewId)
                return null;
            XYZ a = GeometryCurve.GetEndPoint(0), b = GeometryCurve.GetEndPoint(1);
            return new BoundingBoxXYZ
            {
                Min = new XYZ(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y), Math.Min(a.Z, b.Z)),
                Max = new XYZ(Math.Max(a.X, b.X), Math.Max(a.Y, b.Y), Math.Max(a.Z, b.Z))
            };
        }

        internal override void Move(XYZ translation)
        {
            GeometryCurve = Line.CreateBound(GeometryCurve.GetEndPoint(0) + translation, GeometryCurve.GetEndPoint(1) + translation);
        }
    }

    /// <summary>
    /// The head (mark) of a section view, created with it by ViewSection.CreateSection: category section
    /// heads, parameter SECTION_VIEW naming the view. Moving it moves the view; deleting either deletes both.
    /// </summary>
    public class SectionHead : Element
    {
        internal SectionHead(ViewSection view)
            : base(new Category(BuiltInCategory.OST_SectionHeads, "Section Heads", CategoryType.Annotation), null)
        {
            View = view;
        }

        internal ViewSection View { get; }

        public override Parameter get_Parameter(BuiltInParameter parameterId) =>
            parameterId == BuiltInParameter.SECTION_VIEW ? new Parameter(null, View.Id) : null;

        internal override void Move(XYZ translation) => View.MoveWithHead(translation);

        internal override bool DependsOn(Element other) => other == View || base.DependsOn(other);
    }

    public class ElementSet
    {
    }

    public static class ElementTransformUtils
    {
        public static void MoveElement(Document document, ElementId elementId, XYZ translation)
        {
            Element element = document.GetElement(elementId)
                ?? throw new ArgumentException("The element is not in this document.", nameof(elementId));
            element.Move(translation);
        }
    }
}
