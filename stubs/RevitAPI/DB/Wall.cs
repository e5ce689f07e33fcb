// Stand-in for the host's API, written from the add-in's calls.
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// A wall: its location line is its LocationCurve; it keeps its width, orientation (the exterior side's normal),
    /// bottom and height; its type is the element type (TypeId).
    /// </summary>
    public class Wall : HostObject
    {
        /// <summary>Elevation of the wall's bottom and its height, in feet (its box around the location line).</summary>
        internal double BaseElevation;
        internal double Height;

        /// <summary>Whether joins are allowed at end 0 and end 1.</summary>
        internal readonly bool[] JoinAllowed = { true, true };

        public double Width { get; internal set; }

        public XYZ Orientation { get; internal set; }

        public bool IsStackedWallMember { get; internal set; }

        public CurtainGrid CurtainGrid { get; internal set; }

        public WallType WallType { get { return Document?.GetElement(TypeId) as WallType; } }

        /// <summary>
        /// Its model box or explicit geometry, else the box of its straight solid; for a curved location line the box
        /// around the line widened by half the width, from bottom to top.
        /// </summary>
        internal override BoundingBoxXYZ ComputeBoundingBox(View view)
        {
            var curve = (Location as LocationCurve)?.Curve;
            if (ModelBox != null || ModelGeometry != null || curve == null) return base.ComputeBoundingBox(view);
            var solid = StraightSolid();
            if (solid != null) return solid.GetBoundingBox();
            var points = curve.Tessellate();
            double half = Width / 2;
            return new BoundingBoxXYZ
            {
                Min = new XYZ(points.Min(p => p.X) - half, points.Min(p => p.Y) - half, BaseElevation),
                Max = new XYZ(points.Max(p => p.X) + half, points.Max(p => p.Y) + half, BaseElevation + Height)
            };
        }

        /// <summary>Its explicit geometry or model box, else the solid of a straight wall.</summary>
        internal override IEnumerable<GeometryObject> ComputeGeometry(Options options)
        {
            var solid = ModelGeometry != null || ModelBox != null ? null : StraightSolid();
            return solid == null ? base.ComputeGeometry(options) : new GeometryObject[] { solid };
        }

        /// <summary>A straight wall's solid: the box along its location line, the width across, from bottom to top (null when not straight).</summary>
        private Solid StraightSolid()
        {
            var line = (Location as LocationCurve)?.Curve as Line;
            if (line == null) return null;
            var start = line.GetEndPoint(0);
            var along = (line.GetEndPoint(1) - start).Normalize();
            var frame = new Transform(new XYZ(start.X, start.Y, 0), along, XYZ.BasisZ.CrossProduct(along), XYZ.BasisZ);
            double half = Width / 2;
            return Solid.Box(new XYZ(0, -half, BaseElevation), new XYZ(line.Length, half, BaseElevation + Height), frame);
        }
    }
}
