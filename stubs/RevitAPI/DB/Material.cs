// Stand-in for the host's API, written from the add-in's calls.
namespace Autodesk.Revit.DB
{
    public class Material : Element
    {
        public string MaterialClass { get; internal set; }

        public ElementId StructuralAssetId { get; internal set; } = ElementId.InvalidElementId;

        public ElementId SurfaceForegroundPatternId { get; set; } = ElementId.InvalidElementId;

        public ElementId SurfaceBackgroundPatternId { get; set; } = ElementId.InvalidElementId;

        public ElementId CutForegroundPatternId { get; set; } = ElementId.InvalidElementId;

        public ElementId CutBackgroundPatternId { get; set; } = ElementId.InvalidElementId;
    }
}
