// Stand-in for the host's API, written from the add-in's calls.
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// The face references a test gave the host, else those of its geometry that face the side: up, down, and for a
    /// wall along its orientation (exterior) or against it (interior).
    /// </summary>
    public static class HostObjectUtils
    {
        public static IList<Reference> GetTopFaces(HostObject hostObject) { return Faces(hostObject, hostObject.TopFaces, XYZ.BasisZ); }

        public static IList<Reference> GetBottomFaces(HostObject hostObject) { return Faces(hostObject, hostObject.BottomFaces, XYZ.BasisZ.Negate()); }

        public static IList<Reference> GetSideFaces(HostObject hostObject, ShellLayerType side)
        {
            var outward = (hostObject as Wall)?.Orientation;
            return side == ShellLayerType.Exterior
                ? Faces(hostObject, hostObject.ExteriorFaces, outward)
                : Faces(hostObject, hostObject.InteriorFaces, outward?.Negate());
        }

        private static IList<Reference> Faces(HostObject hostObject, List<Reference> given, XYZ direction)
        {
            return given.Count > 0 || direction == null ? given.ToList() : hostObject.FacesAlong(direction);
        }
    }
}
