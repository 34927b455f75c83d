// Stand-in for the Revit host's API (assembly RevitAPI): written for the ViewSync add-in's build and
// tests from the add-in's own calls. Plain and in memory; geometry computes for real.
using System;

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// An immutable point or vector in feet.
    /// </summary>
    public class XYZ
    {
        private const double Tolerance = 1e-9;

        public XYZ(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public double X { get; }
        public double Y { get; }
        public double Z { get; }

        public static XYZ Zero => new XYZ(0, 0, 0);
        public static XYZ BasisX => new XYZ(1, 0, 0);
        public static XYZ BasisY => new XYZ(0, 1, 0);
        public static XYZ BasisZ => new XYZ(0, 0, 1);

        public double GetLength() => Math.Sqrt(X * X + Y * Y + Z * Z);

        /// <summary>
        /// A zero-length vector stays zero.
        /// </summary>
        public XYZ Normalize()
        {
            double length = GetLength();
            return length < Tolerance ? Zero : Multiply(1.0 / length);
        }

        public XYZ CrossProduct(XYZ v) => new XYZ(Y * v.Z - Z * v.Y, Z * v.X - X * v.Z, X * v.Y - Y * v.X);
        public double DotProduct(XYZ v) => X * v.X + Y * v.Y + Z * v.Z;
        public XYZ Negate() => new XYZ(-X, -Y, -Z);
        public XYZ Multiply(double value) => new XYZ(X * value, Y * value, Z * value);
        public bool IsZeroLength() => GetLength() < Tolerance;
        public bool IsAlmostEqualTo(XYZ source) => (this - source).GetLength() < Tolerance;

        public static XYZ operator +(XYZ a, XYZ b) => new XYZ(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static XYZ operator -(XYZ a, XYZ b) => new XYZ(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static XYZ operator -(XYZ a) => a.Negate();
        public static XYZ operator *(XYZ a, double value) => a.Multiply(value);
        public static XYZ operator *(double value, XYZ a) => a.Multiply(value);
        public static XYZ operator /(XYZ a, double value) => a.Multiply(1.0 / value);

        public override string ToString() => $"({X}, {Y}, {Z})";
    }

    /// <summary>
    /// An origin and three basis vectors; Identity gives a new instance each time, so callers may change it.
    /// </summary>
    public class Transform
    {
        private Transform()
        {
        }

        public static Transform Identity => new Transform { Origin = XYZ.Zero, BasisX = XYZ.BasisX, BasisY = XYZ.BasisY, BasisZ = XYZ.BasisZ };

        public XYZ Origin { get; set; }
        public XYZ BasisX { get; set; }
        public XYZ BasisY { get; set; }
        public XYZ BasisZ { get; set; }

        public XYZ OfPoint(XYZ point) => Origin + BasisX * point.X + BasisY * point.Y + BasisZ * point.Z;

        internal Transform Copy() => new Transform { Origin = Origin, BasisX = BasisX, BasisY = BasisY, BasisZ = BasisZ };
    }

    /// <summary>
    /// Min and Max are in the coordinates of Transform (identity unless set).
    /// </summary>
    public class BoundingBoxXYZ
    {
        public XYZ Min { get; set; }
        public XYZ Max { get; set; }
        public Transform Transform { get; set; } = Transform.Identity;

        internal BoundingBoxXYZ Copy() => new BoundingBoxXYZ { Min = Min, Max = Max, Transform = Transform?.Copy() ?? Transform.Identity };

        internal static void CheckNotEmpty(BoundingBoxXYZ box, string paramName)
        {
            if (box == null)
                throw new ArgumentNullException(paramName);
            if (box.Min.X >= box.Max.X || box.Min.Y >= box.Max.Y || box.Min.Z >= box.Max.Z)
                throw new ArgumentException("The box's Min must lie below its Max on every axis.", paramName);
        }
    }

    public abstract class Curve
    {
        public abstract XYZ GetEndPoint(int index);
    }

    public class Line : Curve
    {
        private readonly XYZ start;
        private readonly XYZ end;

        private Line(XYZ start, XYZ end)
        {
            this.start = start;
            this.end = end;
        }

        public static Line CreateBound(XYZ endpoint1, XYZ endpoint2)
        {
            // Only endpoints closer than 1e-9 ft are refused here, whereas Revit refuses any line
            // shorter than the application's ShortCurveTolerance (about 1/256 ft), so lines too
            // short for Revit are accepted by this stub.
            if (endpoint1.IsAlmostEqualTo(endpoint2))
                throw new ArgumentException("The curve is too short.");
            return new Line(endpoint1, endpoint2);
        }

        public override XYZ GetEndPoint(int index) => index == 0 ? start : index == 1 ? end : throw new ArgumentOutOfRangeException(nameof(index));
    }

    public class Color
    {
        public Color(byte red, byte green, byte blue)
        {
            Red = red;
            Green = green;
            Blue = blue;
        }

        public byte Red { get; }
        public byte Green { get; }
        public byte Blue { get; }
    }
}
