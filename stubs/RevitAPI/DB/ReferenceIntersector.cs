// Stand-in for the host's API, written from the add-in's calls.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// Casts rays at the faces of what a 3D view shows: every element's solids (its box when it has no explicit
    /// geometry), and the elements of linked documents placed by their link instance.
    /// </summary>
    public class ReferenceIntersector : IDisposable
    {
        private readonly View3D _view;

        public ReferenceIntersector(View3D view)
        {
            _view = view;
        }

        /// <summary>Kept as set; the stand-in's rays always meet the elements of links.</summary>
        public bool FindReferencesInRevitLinks { get; set; }

        /// <summary>Every face the ray from origin along direction crosses (entry and exit), nearest first.</summary>
        public IList<ReferenceWithContext> Find(XYZ origin, XYZ direction)
        {
            var d = direction.Normalize();
            var hits = new List<ReferenceWithContext>();
            var document = _view.Document;
            foreach (var element in document.Elements.Where(e => e != _view && _view.Shows(e)))
            {
                var linked = element.GeometryLinkDocument;
                if (linked != null)
                {
                    var transform = element.GeometryLinkTransform ?? Transform.Identity;
                    var inverse = transform.Inverse;
                    var localOrigin = inverse.OfPoint(origin);
                    var localDirection = inverse.OfVector(d);
                    foreach (var inner in linked.Elements)
                        foreach (var hit in Hits(inner, localOrigin, localDirection))
                            hits.Add(new ReferenceWithContext(
                                hit.Item1.CreateLinkReference((RevitLinkInstance)element).At(transform.OfPoint(hit.Item2)), hit.Item3));
                    continue;
                }
                foreach (var hit in Hits(element, origin, d))
                    hits.Add(new ReferenceWithContext(hit.Item1.At(hit.Item2), hit.Item3));
            }
            return hits.OrderBy(h => h.Proximity).ToList();
        }

        public void Dispose()
        {
        }

        private static IEnumerable<Tuple<Reference, XYZ, double>> Hits(Element element, XYZ origin, XYZ direction)
        {
            GeometryElement geometry;
            try
            {
                geometry = element.get_Geometry(new Options { ComputeReferences = true });
            }
            catch (Exception)
            {
                yield break;
            }
            if (geometry == null) yield break;
            foreach (var solid in geometry.AllSolids())
                foreach (PlanarFace face in solid.Faces)
                {
                    var along = face.FaceNormal.DotProduct(direction);
                    if (Math.Abs(along) < 1e-12) continue;
                    var t = face.FaceNormal.DotProduct(face.Origin - origin) / along;
                    if (t < -1e-9) continue;
                    var point = origin + direction * t;
                    if (!face.Contains(point)) continue;
                    var reference = face.Reference ?? new Reference(element);
                    yield return Tuple.Create(reference, point, Math.Max(0, t));
                }
        }
    }
}
