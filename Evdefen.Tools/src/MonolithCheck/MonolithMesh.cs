using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace Evdefen.Commands.MonolithCheck
{
    /// <summary>
    /// Сверка АР–КЖ: сетка для подсветки — треугольники (по три точки, нормаль на каждый) и отрезки рёбер
    /// (парами точек). Строится из тел в контексте Revit API.
    /// </summary>
    internal sealed class MonolithMesh
    {
        /// <summary>
        /// Triangles holds three points per triangle and Normals one unit normal per triangle, so
        /// Triangles.Count is always three times Normals.Count. Lines holds separate segments as
        /// consecutive point pairs.
        /// </summary>
        public List<XYZ> Triangles { get; } = new List<XYZ>();
        public List<XYZ> Normals { get; } = new List<XYZ>();
        public List<XYZ> Lines { get; } = new List<XYZ>();

        /// <summary>Только рёбра габарита: для кусков, тело которых вычислить не удалось.</summary>
        public static MonolithMesh Wireframe(XYZ min, XYZ max)
        {
            var mesh = new MonolithMesh();
            // Index 0 of each array is the minimum and index 1 the maximum, so i and j pick one
            // side of the box on the two fixed axes.
            var x = new[] { min.X, max.X };
            var y = new[] { min.Y, max.Y };
            var z = new[] { min.Z, max.Z };
            // Каждый угол соединяется с соседним по каждой оси: 12 рёбер.
            for (int i = 0; i < 2; i++)
                for (int j = 0; j < 2; j++)
                {
                    // Each pass adds one edge along X, one along Y and one along Z. The four (i,
                    // j) pairs give the four parallel edges of each axis.
                    mesh.Lines.Add(new XYZ(x[0], y[i], z[j])); mesh.Lines.Add(new XYZ(x[1], y[i], z[j]));
                    mesh.Lines.Add(new XYZ(x[i], y[0], z[j])); mesh.Lines.Add(new XYZ(x[i], y[1], z[j]));
                    mesh.Lines.Add(new XYZ(x[i], y[j], z[0])); mesh.Lines.Add(new XYZ(x[i], y[j], z[1]));
                }
            return mesh;
        }

        /// <summary>
        /// An empty list gives an empty mesh. Each solid adds its face triangles first and then its
        /// edge segments.
        /// </summary>
        public static MonolithMesh FromSolids(List<Solid> solids)
        {
            var mesh = new MonolithMesh();
            foreach (var solid in solids)
            {
                foreach (Face face in solid.Faces)
                {
                    var triangulation = face.Triangulate();
                    for (int t = 0; t < triangulation.NumTriangles; t++)
                    {
                        var triangle = triangulation.get_Triangle(t);
                        var a = triangulation.Vertices[(int)triangle.get_Index(0)];
                        var b = triangulation.Vertices[(int)triangle.get_Index(1)];
                        var c = triangulation.Vertices[(int)triangle.get_Index(2)];
                        // The raw cross product follows the vertex order a, b, c, and its length
                        // is twice the triangle's area. The degeneracy test below uses this
                        // unnormalised length.
                        var normal = (b - a).CrossProduct(c - a);
                        // Вырожденные треугольники не рисуются.
                        if (normal.GetLength() < 1e-12) continue;
                        mesh.Triangles.Add(a); mesh.Triangles.Add(b); mesh.Triangles.Add(c);
                        mesh.Normals.Add(normal.Normalize());
                    }
                }
                foreach (Edge edge in solid.Edges)
                {
                    // A tessellated edge of n points adds n − 1 segments, stored as 2(n − 1)
                    // points. An edge of a single point adds nothing.
                    var points = edge.Tessellate();
                    for (int i = 0; i + 1 < points.Count; i++)
                    {
                        mesh.Lines.Add(points[i]);
                        mesh.Lines.Add(points[i + 1]);
                    }
                }
            }
            return mesh;
        }
    }
}
