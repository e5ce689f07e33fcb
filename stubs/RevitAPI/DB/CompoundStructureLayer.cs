// Stand-in for the host's API, written from the add-in's calls.
namespace Autodesk.Revit.DB
{
    /// <summary>One layer of a compound structure: a width (feet) and a material.</summary>
    public class CompoundStructureLayer
    {
        internal CompoundStructureLayer(double width, ElementId materialId)
        {
            Width = width;
            MaterialId = materialId ?? ElementId.InvalidElementId;
        }

        public double Width { get; internal set; }

        public ElementId MaterialId { get; internal set; }

        internal CompoundStructureLayer Copy() { return new CompoundStructureLayer(Width, MaterialId); }
    }
}
