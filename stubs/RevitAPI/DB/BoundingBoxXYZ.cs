// Stand-in for the host's API, written from the add-in's calls.
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    /// <summary>A box given by Min and Max in the coordinates of its Transform (identity unless set).</summary>
    public class BoundingBoxXYZ
    {
        public XYZ Min { get; set; } = XYZ.Zero;

        public XYZ Max { get; set; } = XYZ.Zero;

        public Transform Transform { get; set; } = Transform.Identity;

        public bool Enabled { get; set; } = true;

        internal BoundingBoxXYZ Copy()
        {
            var transform = Transform == null ? null : new Transform(Transform.Origin, Transform.BasisX, Transform.BasisY, Transform.BasisZ);
            return new BoundingBoxXYZ { Min = Min, Max = Max, Transform = transform, Enabled = Enabled };
        }

        /// <summary>The eight corners in model coordinates.</summary>
        internal IList<XYZ> Corners()
        {
            var transform = Transform ?? Transform.Identity;
            return (from x in new[] { Min.X, Max.X }
                    from y in new[] { Min.Y, Max.Y }
                    from z in new[] { Min.Z, Max.Z }
                    select transform.OfPoint(new XYZ(x, y, z))).ToList();
        }

        /// <summary>The axis-aligned model box around the given points (null when there are none).</summary>
        internal static BoundingBoxXYZ Around(IEnumerable<XYZ> points)
        {
            var list = points.ToList();
            if (list.Count == 0) return null;
            return new BoundingBoxXYZ
            {
                Min = new XYZ(list.Min(p => p.X), list.Min(p => p.Y), list.Min(p => p.Z)),
                Max = new XYZ(list.Max(p => p.X), list.Max(p => p.Y), list.Max(p => p.Z))
            };
        }
    }
}
