// Stand-in for the host's API, written from the add-in's calls.
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public static class HostObjectUtils
    {
        public static IList<Reference> GetTopFaces(HostObject hostObject) { return hostObject.TopFaces.ToList(); }

        public static IList<Reference> GetBottomFaces(HostObject hostObject) { return hostObject.BottomFaces.ToList(); }

        public static IList<Reference> GetSideFaces(HostObject hostObject, ShellLayerType side)
        {
            return (side == ShellLayerType.Exterior ? hostObject.ExteriorFaces : hostObject.InteriorFaces).ToList();
        }
    }
}
