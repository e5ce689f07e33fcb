// Stand-in for the host's API, written from the add-in's calls.
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    /// <summary>The geometry of an element: solids, curves and instances of symbol geometry.</summary>
    public class GeometryElement : GeometryObject, IEnumerable<GeometryObject>
    {
        private readonly List<GeometryObject> _objects;

        internal GeometryElement(IEnumerable<GeometryObject> objects)
        {
            _objects = objects.Where(o => o != null).ToList();
        }

        internal IList<GeometryObject> Objects { get { return _objects; } }

        public IEnumerator<GeometryObject> GetEnumerator() { return _objects.GetEnumerator(); }

        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }

        internal override GeometryObject Transformed(Transform transform)
        {
            return new GeometryElement(_objects.Select(o => o.Transformed(transform)));
        }

        /// <summary>Every solid, with instance geometry placed by its transform.</summary>
        internal IEnumerable<Solid> AllSolids()
        {
            foreach (var item in _objects)
            {
                var solid = item as Solid;
                if (solid != null) yield return solid;
                var instance = item as GeometryInstance;
                if (instance == null) continue;
                foreach (var nested in instance.GetInstanceGeometry().AllSolids()) yield return nested;
            }
        }

        /// <summary>Every point that bounds this geometry (solid vertices, curve tessellations), in model coordinates.</summary>
        internal IEnumerable<XYZ> BoundingPoints()
        {
            foreach (var item in _objects)
            {
                if (item is Solid solid) foreach (var p in solid.Pieces.SelectMany(piece => piece.Vertices)) yield return p;
                else if (item is Curve curve) foreach (var p in curve.Tessellate()) yield return p;
                else if (item is Mesh mesh) foreach (var p in mesh.Vertices) yield return p;
                else if (item is GeometryInstance instance) foreach (var p in instance.GetInstanceGeometry().BoundingPoints()) yield return p;
            }
        }
    }
}
