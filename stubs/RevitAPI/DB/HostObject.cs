// Stand-in for the host's API, written from the add-in's calls.
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    /// <summary>An element that hosts inserts (walls, floors...).</summary>
    public class HostObject : Element
    {
        /// <summary>References to the host's faces, as HostObjectUtils returns them (filled by tests or the geometry family).</summary>
        internal readonly List<Reference> TopFaces = new List<Reference>();
        internal readonly List<Reference> BottomFaces = new List<Reference>();
        internal readonly List<Reference> ExteriorFaces = new List<Reference>();
        internal readonly List<Reference> InteriorFaces = new List<Reference>();

        /// <summary>The references of its planar faces (its geometry read with references) whose normal points along the direction.</summary>
        internal List<Reference> FacesAlong(XYZ direction)
        {
            var geometry = get_Geometry(new Options { ComputeReferences = true });
            if (geometry == null) return new List<Reference>();
            var unit = direction.Normalize();
            return geometry.OfType<Solid>().SelectMany(s => s.Faces.OfType<PlanarFace>())
                .Where(f => f.FaceNormal.Normalize().DotProduct(unit) > 1 - 1e-9).Select(f => f.Reference).ToList();
        }

        /// <summary>Ids of the family instances hosted by this element, and of its openings when asked for.</summary>
        public IList<ElementId> FindInserts(bool addRectOpenings, bool includeShadows, bool includeEmbeddedWalls, bool includeSharedEmbeddedInserts)
        {
            return Document == null
                ? new List<ElementId>()
                : Document.Elements.Where(e => (e as FamilyInstance)?.HostId == Id || addRectOpenings && (e as Opening)?.HostId == Id)
                    .Select(e => e.Id).ToList();
        }
    }
}
