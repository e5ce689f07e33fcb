// Stand-in for the host's API, written from the add-in's calls.
namespace Autodesk.Revit.DB
{
    public class LocationCurve : Location
    {
        private Curve _curve;

        internal LocationCurve(Curve curve) { _curve = curve; }

        /// <summary>The curve (it refers to the owning element); setting it moves the element.</summary>
        public Curve Curve
        {
            get
            {
                if (_curve != null && Owner != null && _curve.Owner != Owner)
                {
                    _curve = (Curve)_curve.Transformed(Transform.Identity);
                    _curve.Owner = Owner;
                    _curve.Key = Owner.UniqueId + ":location";
                }
                return _curve;
            }
            set
            {
                _curve = value;
                if (Owner != null) Owner.LocationChanged();
            }
        }
    }
}
