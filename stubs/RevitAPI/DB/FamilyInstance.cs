// Stand-in for the host's API, written from the add-in's calls.
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// A placed family type. Its insertion point is its LocationPoint; it keeps its type (TypeId, the symbol), host,
    /// super component, hand and facing directions, flips and the references per reference type.
    /// Deleting its host or its super component deletes it.
    /// </summary>
    public class FamilyInstance : Element
    {
        internal ElementId HostId = ElementId.InvalidElementId;

        internal ElementId SuperComponentId = ElementId.InvalidElementId;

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

        /// <summary>Flips the hand side when the family allows it.</summary>
        public bool flipHand()
        {
            if (!CanFlipHand) return false;
            HandFlipped = !HandFlipped;
            HandOrientation = HandOrientation?.Negate();
            return true;
        }

        /// <summary>Flips the facing side when the family allows it.</summary>
        public bool flipFacing()
        {
            if (!CanFlipFacing) return false;
            FacingFlipped = !FacingFlipped;
            FacingOrientation = FacingOrientation?.Negate();
            return true;
        }

        /// <summary>Origin at the insertion point, X along the hand, Y along the facing, Z up.</summary>
        public Transform GetTransform()
        {
            var origin = (Location as LocationPoint)?.Point ?? XYZ.Zero;
            return new Transform(origin, HandOrientation ?? XYZ.BasisX, FacingOrientation ?? XYZ.BasisY, XYZ.BasisZ);
        }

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
