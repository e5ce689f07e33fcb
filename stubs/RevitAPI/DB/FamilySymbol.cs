// Stand-in for the host's API, written from the add-in's calls.
namespace Autodesk.Revit.DB
{
    /// <summary>A family type. Deleting its family deletes it.</summary>
    public class FamilySymbol : ElementType
    {
        internal ElementId FamilyId = ElementId.InvalidElementId;

        public Family Family { get { return Document?.GetElement(FamilyId) as Family; } }

        /// <summary>The family's name (the type's own FamilyName when it has no family).</summary>
        public override string FamilyName { get { return Family?.Name ?? base.FamilyName; } }

        public bool IsActive { get; internal set; }

        public void Activate() { IsActive = true; }

        internal override bool DependsOn(ElementId id)
        {
            return base.DependsOn(id) || FamilyId == id;
        }
    }
}
