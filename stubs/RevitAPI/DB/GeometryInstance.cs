// Stand-in for the host's API, written from the add-in's calls.
namespace Autodesk.Revit.DB
{
    /// <summary>Symbol geometry placed by a transform (the geometry of a family instance).</summary>
    public class GeometryInstance : GeometryObject
    {
        private readonly GeometryElement _symbolGeometry;

        internal GeometryInstance(GeometryElement symbolGeometry, Transform transform)
        {
            _symbolGeometry = symbolGeometry;
            Transform = transform ?? Transform.Identity;
        }

        public Transform Transform { get; }

        /// <summary>The geometry in the symbol's own coordinates.</summary>
        public GeometryElement GetSymbolGeometry() { return _symbolGeometry; }

        /// <summary>The geometry placed in model coordinates.</summary>
        public GeometryElement GetInstanceGeometry() { return (GeometryElement)_symbolGeometry.Transformed(Transform); }

        internal override GeometryObject Transformed(Transform transform)
        {
            return new GeometryInstance(_symbolGeometry, transform.Multiply(Transform));
        }
    }
}
