// Stand-in for the host's API, written from the add-in's calls.
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// Geometry of elements. An element carries a model box (ModelBox) and/or explicit geometry (ModelGeometry:
    /// solids, curves, a GeometryInstance for family instances); tests and the other families set them.
    /// Subclasses may compute either through the internal virtual methods.
    /// </summary>
    public partial class Element
    {
        private Location _location;

        /// <summary>The element's box in model coordinates (its Transform may place an oriented box).</summary>
        internal BoundingBoxXYZ ModelBox { get; set; }

        /// <summary>Explicit geometry; when null, get_Geometry gives the solid of ModelBox.</summary>
        internal List<GeometryObject> ModelGeometry { get; set; }

        public Location Location
        {
            get { return _location; }
            internal set
            {
                _location = value;
                if (value != null) value.Owner = this;
            }
        }

        /// <summary>Runs when the location curve is set; elements whose box follows it override this.</summary>
        internal virtual void LocationChanged()
        {
        }

        /// <summary>A copy of the element's box (null when it has none, or when the given view does not show it).</summary>
        public BoundingBoxXYZ get_BoundingBox(View view)
        {
            if (view != null && !view.Shows(this)) return null;
            var box = ComputeBoundingBox(view);
            return box == null ? null : box.Copy();
        }

        /// <summary>The box for get_BoundingBox: ModelBox, else the box around the explicit geometry.</summary>
        internal virtual BoundingBoxXYZ ComputeBoundingBox(View view)
        {
            if (ModelBox != null) return ModelBox;
            if (ModelGeometry == null) return null;
            return BoundingBoxXYZ.Around(new GeometryElement(ModelGeometry).BoundingPoints());
        }

        /// <summary>The element's geometry (null when it has none); with ComputeReferences its faces and curves refer to it.</summary>
        public GeometryElement get_Geometry(Options options)
        {
            var objects = ComputeGeometry(options);
            if (objects == null) return null;
            var list = objects.ToList();
            var key = UniqueId ?? (Id == null ? "" : Id.IntegerValue.ToString());
            var attach = options != null && options.ComputeReferences;
            return new GeometryElement(list.Select((o, i) => Attach(o, key + ":" + i, attach)));
        }

        /// <summary>The objects get_Geometry returns: ModelGeometry, else the solid of ModelBox.</summary>
        internal virtual IEnumerable<GeometryObject> ComputeGeometry(Options options)
        {
            if (ModelGeometry != null) return ModelGeometry;
            if (ModelBox != null) return new GeometryObject[] { Solid.Box(ModelBox) };
            return null;
        }

        public GeometryObject GetGeometryObjectFromReference(Reference reference)
        {
            if (reference == null || reference.GeometryObject == null) return null;
            var owner = reference.Element;
            if (owner != this && (owner == null || owner.Document != Document || owner.Id != Id)) return null;
            return reference.GeometryObject;
        }

        /// <summary>The document of a link instance and its placement, for ray casts; RevitLinkInstance overrides them.</summary>
        internal virtual Document GeometryLinkDocument { get { return null; } }

        internal virtual Transform GeometryLinkTransform { get { return Transform.Identity; } }

        /// <summary>The face or curve reference of this element's geometry with the given stable key (null when none).</summary>
        internal Reference FindReference(string key)
        {
            var location = Location as LocationCurve;
            if (location != null && location.Curve != null)
            {
                var found = Match(location.Curve, key);
                if (found != null) return found;
            }
            var geometry = get_Geometry(new Options { ComputeReferences = true });
            return geometry == null ? null : Find(geometry, key);
        }

        private Reference Find(GeometryElement geometry, string key)
        {
            foreach (var item in geometry)
            {
                var solid = item as Solid;
                if (solid != null)
                    foreach (Face face in solid.Faces)
                        if (face.Reference != null && face.Reference.Key == key) return face.Reference;
                var curve = item as Curve;
                if (curve != null)
                {
                    var found = Match(curve, key);
                    if (found != null) return found;
                }
                var instance = item as GeometryInstance;
                if (instance != null)
                {
                    var found = Find(instance.GetSymbolGeometry(), key);
                    if (found != null) return found;
                }
            }
            return null;
        }

        private static Reference Match(Curve curve, string key)
        {
            if (curve.Reference != null && curve.Reference.Key == key) return curve.Reference;
            for (int i = 0; i < 2; i++)
            {
                var end = curve.GetEndPointReference(i);
                if (end != null && end.Key == key) return end;
            }
            return null;
        }

        /// <summary>A copy of a geometry object that refers to this element under the key (or a plain copy).</summary>
        private GeometryObject Attach(GeometryObject item, string key, bool references)
        {
            var owner = references ? this : null;
            var solid = item as Solid;
            if (solid != null) return new Solid(solid.Pieces) { Owner = owner, Key = key };
            var curve = item as Curve;
            if (curve != null)
            {
                var copy = (Curve)curve.Transformed(Transform.Identity);
                copy.Owner = owner;
                copy.Key = key;
                return copy;
            }
            var instance = item as GeometryInstance;
            if (instance != null)
            {
                var symbol = instance.GetSymbolGeometry().Select((o, i) => Attach(o, key + "/" + i, references));
                return new GeometryInstance(new GeometryElement(symbol), instance.Transform);
            }
            return item;
        }
    }
}
