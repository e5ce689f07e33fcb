// Stand-in for the host's API, written from the add-in's calls.
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public static class SolidUtils
    {
        public static Solid CreateTransformed(Solid solid, Transform transform)
        {
            return (Solid)solid.Transformed(transform);
        }

        /// <summary>The separate lumps of the solid (pieces joined over a shared face belong together).</summary>
        public static IList<Solid> SplitVolumes(Solid solid)
        {
            return solid.Lumps();
        }
    }
}
