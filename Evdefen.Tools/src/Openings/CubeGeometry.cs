using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Autodesk.Revit.DB;

namespace Evdefen.Commands.Openings
{
    /// <summary>
    /// Geometry and parameter reads for the cube tools. Lengths are feet in the coordinates of the
    /// active document; Ft and Mm convert the millimetres of the settings.
    /// </summary>
    internal static class CubeGeometry
    {
        private static readonly ConditionalWeakTable<CubeModelItem, List<XYZ>> Points = new ConditionalWeakTable<CubeModelItem, List<XYZ>>();

        public static double Ft(double mm) { return mm / 304.8; }

        public static double Mm(double feet) { return OpeningCoordinationService.Millimeters(feet); }

        /// <summary>The value of the instance parameter, else of the type parameter; "" when neither exists.</summary>
        public static string ParameterText(Element e, string name)
        {
            if (e == null || string.IsNullOrWhiteSpace(name)) return "";
            Parameter p = e.LookupParameter(name) ?? e.Document?.GetElement(e.GetTypeId())?.LookupParameter(name);
            if (p == null) return "";
            return (p.StorageType == StorageType.String ? p.AsString() : p.AsValueString()) ?? "";
        }

        public static bool IsDeleteStatus(Element e, string statusParam)
        {
            return OpeningCoordinationService.IsDeleted(ParameterText(e, statusParam));
        }

        public static Level ElementLevel(Element e) { return e?.Document?.GetElement(e.LevelId) as Level; }

        public static string LevelName(CubeModelItem item) { return ElementLevel(item?.Element)?.Name ?? ""; }

        /// <summary>
        /// Boxes that do not meet never intersect. By box only, meeting boxes intersect; with geometry
        /// the solids must share volume. Null when the geometry cannot be read or compared.
        /// </summary>
        public static bool? Intersects(CubeModelItem a, CubeModelItem b, bool useGeometry)
        {
            if (!a.Box.Overlaps(b.Box)) return false;
            if (!useGeometry) return true;
            try
            {
                List<Solid> first = Solids(a), second = Solids(b);
                if (first.Count == 0 || second.Count == 0) return null;
                return first.Any(x => second.Any(y => BooleanOperationsUtils.ExecuteBooleanOperation(x, y, BooleanOperationsType.Intersect).Volume > 1e-9));
            }
            catch { return null; }
        }

        /// <summary>
        /// Origin at the start of the wall's location line, X along the wall (against it when reverse),
        /// Y up, Z = X × Y through the wall. Null for a wall whose location is not a horizontal line.
        /// </summary>
        public static Transform WallFrame(CubeModelItem wall, bool reverse)
        {
            Line line = ((wall?.Element as Wall)?.Location as LocationCurve)?.Curve as Line;
            if (line == null) return null;
            XYZ direction = wall.Transform.OfVector(line.Direction).Normalize();
            if (Math.Abs(direction.Z) > 1e-9) return null;
            if (reverse) direction = direction.Negate();
            Transform frame = Transform.Identity;
            frame.Origin = wall.Transform.OfPoint(line.GetEndPoint(0));
            frame.BasisX = direction; frame.BasisY = XYZ.BasisZ; frame.BasisZ = direction.CrossProduct(XYZ.BasisZ);
            return frame;
        }

        /// <summary>Extents of the element in the frame's coordinates: its solids, or its box without geometry.</summary>
        public static CubeBounds Project(CubeModelItem item, Transform frame, bool useGeometry)
        {
            List<XYZ> points = useGeometry ? Points.GetValue(item, x => Solids(x).SelectMany(s => Triangles(s).SelectMany(t => t)).ToList()) : null;
            Transform inverse = frame.Inverse;
            return CubeBounds.Of((points != null && points.Count > 0 ? points : item.Box.Corners()).Select(inverse.OfPoint));
        }

        /// <summary>Z of the highest upward face (top) or the lowest downward face under or over the plan point; null when none is there.</summary>
        public static double? FloorSurface(CubeModelItem floor, XYZ at, bool top)
        {
            double? result = null;
            double[] point = { at.X, at.Y, at.X, at.Y, at.X, at.Y };
            foreach (Solid solid in Solids(floor))
                foreach (Face face in solid.Faces)
                {
                    XYZ n = (face as PlanarFace)?.FaceNormal;
                    if (n == null || (top ? n.Z < 1e-6 : n.Z > -1e-6)) continue;
                    foreach (XYZ[] t in Triangles(face))
                    {
                        if (CubeRuleMath.TriangleDistance2D(point, Plan(t)) > 1e-9) continue;
                        double z = t[0].Z - (n.X * (at.X - t[0].X) + n.Y * (at.Y - t[0].Y)) / n.Z;
                        if (result == null || (top ? z > result.Value : z < result.Value)) result = z;
                    }
                }
            return result;
        }

        /// <summary>The smallest distance in plan between the geometry of the two elements; null without geometry.</summary>
        public static double? PlanDistance(CubeModelItem a, CubeModelItem b)
        {
            List<double[]> first = Solids(a).SelectMany(Triangles).Select(Plan).ToList();
            List<double[]> second = Solids(b).SelectMany(Triangles).Select(Plan).ToList();
            if (first.Count == 0 || second.Count == 0) return null;
            return first.Min(x => second.Min(y => CubeRuleMath.TriangleDistance2D(x, y)));
        }

        /// <summary>
        /// The outermost planar face of the cube facing along the axis (against it when not positive). A
        /// round cube has no such face: its centre reference plane across the axis stands for both sides.
        /// </summary>
        public static CubeFace Extreme(CubeModelItem cube, XYZ axis, bool positive)
        {
            XYZ direction = positive ? axis.Normalize() : axis.Normalize().Negate();
            if (!cube.IsRound)
                return cube.Faces.Where(f => f.Normal.DotProduct(direction) > .9999).OrderByDescending(f => f.Origin.DotProduct(direction)).FirstOrDefault();
            Reference reference = (cube.Element as FamilyInstance)?.GetReferences(Math.Abs(direction.Z) > .5
                ? FamilyInstanceReferenceType.CenterElevation : FamilyInstanceReferenceType.CenterLeftRight).FirstOrDefault();
            if (reference == null || cube.AxisPoint == null) return null;
            return new CubeFace { Reference = cube.Link == null ? reference : reference.CreateLinkReference(cube.Link),
                DatumOrigin = cube.AxisPoint, DatumNormal = direction };
        }

        /// <summary>Solids of the element with volume, instance geometry placed, in the active document's coordinates.</summary>
        private static List<Solid> Solids(CubeModelItem item)
        {
            var result = new List<Solid>();
            Collect(item.Element.get_Geometry(new Options()), result);
            return item.Link == null ? result : result.Select(x => SolidUtils.CreateTransformed(x, item.Transform)).ToList();
        }

        private static void Collect(GeometryElement geometry, List<Solid> result)
        {
            if (geometry == null) return;
            foreach (GeometryObject item in geometry)
            {
                if (item is Solid solid && solid.Volume > 1e-9) result.Add(solid);
                else if (item is GeometryInstance instance) Collect(instance.GetInstanceGeometry(), result);
            }
        }

        private static IEnumerable<XYZ[]> Triangles(Solid solid) { return solid.Faces.Cast<Face>().SelectMany(Triangles); }

        private static IEnumerable<XYZ[]> Triangles(Face face)
        {
            Mesh mesh = face.Triangulate();
            for (int i = 0; i < mesh.NumTriangles; i++)
            {
                MeshTriangle triangle = mesh.get_Triangle(i);
                yield return new[] { 0, 1, 2 }.Select(k => mesh.Vertices[(int)triangle.get_Index(k)]).ToArray();
            }
        }

        private static double[] Plan(XYZ[] t) { return new[] { t[0].X, t[0].Y, t[1].X, t[1].Y, t[2].X, t[2].Y }; }
    }
}
