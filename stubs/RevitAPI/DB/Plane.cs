// Stand-in for the host's API, written from the add-in's calls.
namespace Autodesk.Revit.DB
{
    public class Plane
    {
        private Plane(XYZ normal, XYZ origin)
        {
            Normal = normal.Normalize();
            Origin = origin;
        }

        public static Plane CreateByNormalAndOrigin(XYZ normal, XYZ origin)
        {
            if (normal.IsZeroLength()) throw new Autodesk.Revit.Exceptions.ArgumentException("The normal is zero.");
            return new Plane(normal, origin);
        }

        public XYZ Normal { get; }

        public XYZ Origin { get; }

        /// <summary>Signed distance of the point from the plane along Normal.</summary>
        internal double SignedDistanceTo(XYZ point) { return Normal.DotProduct(point - Origin); }
    }
}
