// Stand-in for the host's API, written from the add-in's calls.
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// A placed family type. It keeps plain data: its type (TypeId, the symbol), host, super component,
    /// insertion point, hand and facing directions, flips, transform and the references per reference type.
    /// Deleting its host or its super component deletes it.
    /// </summary>
    public class FamilyInstance : Element
    {
        internal ElementId HostId = ElementId.InvalidElementId;

        internal ElementId SuperComponentId = ElementId.InvalidElementId;

        /// <summary>Insertion point, from which the geometry family builds its LocationPoint.</summary>
        internal XYZ Point;

        /// <summary>The instance's transform (origin, hand, facing, up), as GetTransform returns it.</summary>
        internal Transform InstanceTransform;

        internal bool HandFlipped;

        internal bool FacingFlipped;

        /// <summary>The references GetReferences returns, per reference type.</summary>
        internal readonly Dictionary<FamilyInstanceReferenceType, List<Reference>> References =
            new Dictionary<FamilyInstanceReferenceType, List<Reference>>();

        public FamilySymbol Symbol { get { return Document?.GetElement(TypeId) as FamilySymbol; } }

        public Element Host { get { return Document?.GetElement(HostId); } }

        public Element SuperComponent { get { return Document?.GetElement(SuperComponentId); } }

        public XYZ HandOrientation { get; internal set; }

        public XYZ FacingOrientation { get; internal set; }

        public bool CanFlipHand { get; internal set; }

        public bool CanFlipFacing { get; internal set; }

        /// <summary>Flips the hand side when the family allows it (the directions follow once XYZ negation is wired).</summary>
        public bool flipHand()
        {
            if (!CanFlipHand) return false;
            HandFlipped = !HandFlipped;
            return true;
        }

        public bool flipFacing()
        {
            if (!CanFlipFacing) return false;
            FacingFlipped = !FacingFlipped;
            return true;
        }

        public Transform GetTransform() { return InstanceTransform; }

        public ICollection<ElementId> GetSubComponentIds()
        {
            return Document == null ? new List<ElementId>()
                : Document.Elements.OfType<FamilyInstance>().Where(f => f.SuperComponentId == Id).Select(f => f.Id).ToList();
        }

        public IList<Reference> GetReferences(FamilyInstanceReferenceType referenceType)
        {
            List<Reference> references;
            return References.TryGetValue(referenceType, out references) ? references.ToList() : new List<Reference>();
        }

        internal override bool DependsOn(ElementId id)
        {
            return base.DependsOn(id) || HostId == id || SuperComponentId == id;
        }
    }
}
