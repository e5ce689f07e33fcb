// Stand-in for the host's API, written from the add-in's calls.
using System;
using System.Globalization;

namespace Autodesk.Revit.DB
{
    /// <summary>A point or vector in feet; immutable, compared by reference like the host's.</summary>
    public class XYZ
    {
        internal const double Tolerance = 1e-9;

        public XYZ(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public double X { get; }

        public double Y { get; }

        public double Z { get; }

        public static XYZ Zero { get { return new XYZ(0, 0, 0); } }

        public static XYZ BasisX { get { return new XYZ(1, 0, 0); } }

        public static XYZ BasisY { get { return new XYZ(0, 1, 0); } }

        public static XYZ BasisZ { get { return new XYZ(0, 0, 1); } }

        public double DotProduct(XYZ other) { return X * other.X + Y * other.Y + Z * other.Z; }

        public XYZ CrossProduct(XYZ other)
        {
            return new XYZ(Y * other.Z - Z * other.Y, Z * other.X - X * other.Z, X * other.Y - Y * other.X);
        }

        public double GetLength() { return Math.Sqrt(X * X + Y * Y + Z * Z); }

        /// <summary>The unit vector; a zero vector stays zero.</summary>
        public XYZ Normalize()
        {
            var length = GetLength();
            return length < 1e-300 ? new XYZ(0, 0, 0) : new XYZ(X / length, Y / length, Z / length);
        }

        public double DistanceTo(XYZ other) { return (this - other).GetLength(); }

        internal bool IsAlmostEqualTo(XYZ other) { return IsAlmostEqualTo(other, Tolerance); }

        public bool IsAlmostEqualTo(XYZ other, double tolerance)
        {
            return Math.Abs(X - other.X) <= tolerance && Math.Abs(Y - other.Y) <= tolerance && Math.Abs(Z - other.Z) <= tolerance;
        }

        public bool IsZeroLength() { return GetLength() <= Tolerance; }

        public XYZ Negate() { return new XYZ(-X, -Y, -Z); }

        public XYZ Multiply(double value) { return new XYZ(X * value, Y * value, Z * value); }

        public static XYZ operator +(XYZ a, XYZ b) { return new XYZ(a.X + b.X, a.Y + b.Y, a.Z + b.Z); }

        public static XYZ operator -(XYZ a, XYZ b) { return new XYZ(a.X - b.X, a.Y - b.Y, a.Z - b.Z); }

        public static XYZ operator -(XYZ a) { return a.Negate(); }

        public static XYZ operator *(XYZ a, double value) { return a.Multiply(value); }

        public static XYZ operator /(XYZ a, double value) { return new XYZ(a.X / value, a.Y / value, a.Z / value); }

        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture, "({0:0.000000000}, {1:0.000000000}, {2:0.000000000})", X, Y, Z);
        }
    }
}
