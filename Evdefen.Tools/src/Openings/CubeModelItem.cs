using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace Evdefen.Commands.Openings
{
    /// <summary>
    /// A model element for the cube tools, local or read through a link. Box, faces and levels are
    /// given in the coordinates of the active document.
    /// </summary>
    internal sealed class CubeModelItem
    {
        private List<CubeFace> _faces;

        public Element Element { get; private set; }
        public RevitLinkInstance Link { get; private set; }
        /// <summary>The link's total transform, or identity for a local element.</summary>
        public Transform Transform { get; private set; }
        public CubeBounds Box { get; private set; }
        /// <summary>Unique per element and link; a linked element is keyed "link id:element id", like a ray hit.</summary>
        public string Key => Link == null ? Element.Id.ToString() : Link.Id + ":" + Element.Id;
        public bool IsOpening { get; set; }
        /// <summary>Only walls are filtered by the wall parameter; every other element may host a cube.</summary>
        public bool HostEligible { get; set; } = true;
        public bool IsRound { get; private set; }
        public bool IsWallCube { get; private set; }
        /// <summary>The centre of a round cube, which its axis passes through; null for other cubes.</summary>
        public XYZ AxisPoint { get; private set; }

        /// <summary>Planar faces of the element's geometry with their references (link references for a link).</summary>
        public IEnumerable<CubeFace> Faces => _faces ?? (_faces = ReadFaces());

        /// <summary>Null when the element has no bounding box.</summary>
        public static CubeModelItem Read(Element e, RevitLinkInstance link)
        {
            BoundingBoxXYZ box = e?.get_BoundingBox(null);
            if (box == null) return null;
            Transform transform = link == null ? Transform.Identity : link.GetTotalTransform();
            return new CubeModelItem
            {
                Element = e, Link = link, Transform = transform,
                Box = new CubeBounds { Min = box.Min, Max = box.Max }.In(transform.Multiply(box.Transform ?? Transform.Identity))
            };
        }

        /// <summary>The scheme of the cube's record decides wall or floor cube and round or rectangular.</summary>
        public void ApplyWallCubeDimensions(CubeRecord r)
        {
            string scheme = r?.GeometryScheme ?? "";
            IsWallCube = scheme.StartsWith("Wall", StringComparison.OrdinalIgnoreCase);
            IsRound = scheme.EndsWith("Round", StringComparison.OrdinalIgnoreCase);
            AxisPoint = IsRound ? r.Center : null;
        }

        private List<CubeFace> ReadFaces()
        {
            var result = new List<CubeFace>();
            GeometryElement geometry = Element.get_Geometry(new Options { ComputeReferences = true });
            if (geometry != null) AddFaces(geometry, Transform, result);
            return result;
        }

        /// <summary>Family geometry is read from the symbol, whose references serve dimensions, placed by the instance transform.</summary>
        private void AddFaces(GeometryElement geometry, Transform transform, List<CubeFace> result)
        {
            foreach (GeometryObject item in geometry)
            {
                if (item is GeometryInstance instance) { AddFaces(instance.GetSymbolGeometry(), transform.Multiply(instance.Transform), result); continue; }
                if (!(item is Solid solid)) continue;
                foreach (Face face in solid.Faces)
                {
                    if (!(face is PlanarFace planar) || planar.Reference == null) continue;
                    result.Add(new CubeFace { Face = planar, Transform = transform,
                        Reference = Link == null ? planar.Reference : planar.Reference.CreateLinkReference(Link) });
                }
            }
        }
    }

    /// <summary>The items of one kind of element, looked up by their place in plan.</summary>
    internal sealed class CubeSpatialIndex
    {
        private readonly List<CubeModelItem> _items = new List<CubeModelItem>();

        public void Add(CubeModelItem item) { _items.Add(item); }

        /// <summary>
        /// Items whose plan extent overlaps the box's plan extent grown by pad, at any height, so the
        /// slabs above and below a cube are near it; callers check heights themselves.
        /// </summary>
        public IEnumerable<CubeModelItem> Near(CubeBounds box, double pad = 0)
        {
            return _items.Where(x => x.Box.Min.X <= box.Max.X + pad && box.Min.X - pad <= x.Box.Max.X
                && x.Box.Min.Y <= box.Max.Y + pad && box.Min.Y - pad <= x.Box.Max.Y);
        }

        public IEnumerable<CubeModelItem> All() { return _items; }
    }

    /// <summary>An axis-aligned box.</summary>
    internal sealed class CubeBounds
    {
        public XYZ Min { get; set; }
        public XYZ Max { get; set; }
        public XYZ Center => (Min + Max) * 0.5;

        public IEnumerable<XYZ> Corners()
        {
            foreach (double x in new[] { Min.X, Max.X })
                foreach (double y in new[] { Min.Y, Max.Y })
                    foreach (double z in new[] { Min.Z, Max.Z })
                        yield return new XYZ(x, y, z);
        }

        /// <summary>The box around the eight corners mapped by the transform.</summary>
        public CubeBounds In(Transform t) { return Of(Corners().Select(t.OfPoint)); }

        /// <summary>Touching boxes overlap; pad grows this box on every side.</summary>
        public bool Overlaps(CubeBounds other, double pad = 0)
        {
            return Min.X - pad <= other.Max.X && other.Min.X <= Max.X + pad
                && Min.Y - pad <= other.Max.Y && other.Min.Y <= Max.Y + pad
                && Min.Z - pad <= other.Max.Z && other.Min.Z <= Max.Z + pad;
        }

        public static CubeBounds Of(IEnumerable<XYZ> points)
        {
            List<XYZ> list = points.ToList();
            return new CubeBounds
            {
                Min = new XYZ(list.Min(p => p.X), list.Min(p => p.Y), list.Min(p => p.Z)),
                Max = new XYZ(list.Max(p => p.X), list.Max(p => p.Y), list.Max(p => p.Z))
            };
        }
    }

    /// <summary>
    /// A dimension target: a planar face placed by Transform, or a datum (axis, grid, reference plane)
    /// given by DatumOrigin and DatumNormal when Face is null.
    /// </summary>
    internal sealed class CubeFace
    {
        public Reference Reference { get; set; }
        public PlanarFace Face { get; set; }
        public Transform Transform { get; set; }
        public XYZ DatumOrigin { get; set; }
        public XYZ DatumNormal { get; set; }
        public XYZ Origin => Face == null ? DatumOrigin : (Transform ?? Transform.Identity).OfPoint(Face.Origin);
        public XYZ Normal => Face == null ? DatumNormal : (Transform ?? Transform.Identity).OfVector(Face.FaceNormal);
        /// <summary>The extent of the face in the active document's coordinates.</summary>
        public CubeBounds Bounds => CubeBounds.Of(Face.Triangulate().Vertices.Select((Transform ?? Transform.Identity).OfPoint));
    }

    /// <summary>The cubes of one wall chain between a lower and an upper slab; one section each.</summary>
    internal sealed class CubeSectionGroup
    {
        public CubeModelItem Wall { get; set; }
        public CubeModelItem Lower { get; set; }
        public CubeModelItem Upper { get; set; }
        public double Bottom { get; set; }
        public double Top { get; set; }
        public List<CubeModelItem> Walls { get; } = new List<CubeModelItem>();
        public List<CubeModelItem> Cubes { get; } = new List<CubeModelItem>();
        /// <summary>Groups with the same walls and the same slab pair share the key.</summary>
        public string Key => string.Join(",", Walls.Select(x => x.Key).OrderBy(x => x, StringComparer.Ordinal)) + "|" + Lower.Key + "|" + Upper.Key;
    }
}
