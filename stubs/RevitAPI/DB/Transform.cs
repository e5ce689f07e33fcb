// Stand-in for the host's API, written from the add-in's calls.
using System;

namespace Autodesk.Revit.DB
{
    /// <summary>An affine map: p' = Origin + BasisX·p.X + BasisY·p.Y + BasisZ·p.Z. Mutable, like the host's.</summary>
    public class Transform
    {
        internal Transform(XYZ origin, XYZ basisX, XYZ basisY, XYZ basisZ)
        {
            Origin = origin;
            BasisX = basisX;
            BasisY = basisY;
            BasisZ = basisZ;
        }

        /// <summary>A new identity transform each time, so callers may change it.</summary>
        public static Transform Identity { get { return new Transform(XYZ.Zero, XYZ.BasisX, XYZ.BasisY, XYZ.BasisZ); } }

        public static Transform CreateTranslation(XYZ vector)
        {
            return new Transform(vector, XYZ.BasisX, XYZ.BasisY, XYZ.BasisZ);
        }

        /// <summary>Rotation by angle (radians, right hand) about the axis through point; for tests and the stand-in.</summary>
        internal static Transform CreateRotationAtPoint(XYZ axis, double angle, XYZ point)
        {
            var k = axis.Normalize();
            Func<XYZ, XYZ> rotate = v => v * Math.Cos(angle) + k.CrossProduct(v) * Math.Sin(angle) + k * (k.DotProduct(v) * (1 - Math.Cos(angle)));
            var rotation = new Transform(XYZ.Zero, rotate(XYZ.BasisX), rotate(XYZ.BasisY), rotate(XYZ.BasisZ));
            rotation.Origin = point - rotation.OfVector(point);
            return rotation;
        }

        public XYZ Origin { get; set; }

        public XYZ BasisX { get; set; }

        public XYZ BasisY { get; set; }

        public XYZ BasisZ { get; set; }

        public bool IsIdentity
        {
            get
            {
                return Origin.IsAlmostEqualTo(XYZ.Zero) && BasisX.IsAlmostEqualTo(XYZ.BasisX)
                    && BasisY.IsAlmostEqualTo(XYZ.BasisY) && BasisZ.IsAlmostEqualTo(XYZ.BasisZ);
            }
        }

        internal double Determinant { get { return BasisX.DotProduct(BasisY.CrossProduct(BasisZ)); } }

        public XYZ OfPoint(XYZ point) { return Origin + OfVector(point); }

        public XYZ OfVector(XYZ vector)
        {
            return new XYZ(
                BasisX.X * vector.X + BasisY.X * vector.Y + BasisZ.X * vector.Z,
                BasisX.Y * vector.X + BasisY.Y * vector.Y + BasisZ.Y * vector.Z,
                BasisX.Z * vector.X + BasisY.Z * vector.Y + BasisZ.Z * vector.Z);
        }

        /// <summary>This transform applied after the other one: result.OfPoint(p) = OfPoint(other.OfPoint(p)).</summary>
        public Transform Multiply(Transform other)
        {
            return new Transform(OfPoint(other.Origin), OfVector(other.BasisX), OfVector(other.BasisY), OfVector(other.BasisZ));
        }

        public Transform Inverse
        {
            get
            {
                var det = Determinant;
                if (Math.Abs(det) < 1e-300) throw new InvalidOperationException("The transform is not invertible.");
                // Rows of the inverse matrix are the cross products of the columns divided by the determinant.
                var r0 = BasisY.CrossProduct(BasisZ) / det;
                var r1 = BasisZ.CrossProduct(BasisX) / det;
                var r2 = BasisX.CrossProduct(BasisY) / det;
                var inverse = new Transform(XYZ.Zero, new XYZ(r0.X, r1.X, r2.X), new XYZ(r0.Y, r1.Y, r2.Y), new XYZ(r0.Z, r1.Z, r2.Z));
                inverse.Origin = inverse.OfVector(Origin).Negate();
                return inverse;
            }
        }
    }
}
