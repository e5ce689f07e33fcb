// Stand-in for the host's API, written from the add-in's calls.
namespace Autodesk.Revit.DB
{
    public class ReferenceWithContext
    {
        private readonly Reference _reference;

        internal ReferenceWithContext(Reference reference, double proximity)
        {
            _reference = reference;
            Proximity = proximity;
        }

        /// <summary>Distance from the ray's origin to the hit.</summary>
        public double Proximity { get; }

        public Reference GetReference() { return _reference; }
    }
}
