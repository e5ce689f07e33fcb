// Stand-in for the host's API, written from the add-in's calls.
namespace Autodesk.Revit.DB
{
    /// <summary>Graphic overrides of a view for a category, filter or element: the line and fill patterns used.</summary>
    public class OverrideGraphicSettings
    {
        public ElementId ProjectionLinePatternId { get; private set; } = ElementId.InvalidElementId;

        public ElementId CutLinePatternId { get; private set; } = ElementId.InvalidElementId;

        public ElementId SurfaceForegroundPatternId { get; private set; } = ElementId.InvalidElementId;

        public ElementId SurfaceBackgroundPatternId { get; private set; } = ElementId.InvalidElementId;

        public ElementId CutForegroundPatternId { get; private set; } = ElementId.InvalidElementId;

        public ElementId CutBackgroundPatternId { get; private set; } = ElementId.InvalidElementId;

        public OverrideGraphicSettings SetProjectionLinePatternId(ElementId linePatternId)
        {
            ProjectionLinePatternId = linePatternId;
            return this;
        }

        public OverrideGraphicSettings SetCutLinePatternId(ElementId linePatternId)
        {
            CutLinePatternId = linePatternId;
            return this;
        }

        public OverrideGraphicSettings SetSurfaceForegroundPatternId(ElementId fillPatternId)
        {
            SurfaceForegroundPatternId = fillPatternId;
            return this;
        }

        public OverrideGraphicSettings SetSurfaceBackgroundPatternId(ElementId fillPatternId)
        {
            SurfaceBackgroundPatternId = fillPatternId;
            return this;
        }

        public OverrideGraphicSettings SetCutForegroundPatternId(ElementId fillPatternId)
        {
            CutForegroundPatternId = fillPatternId;
            return this;
        }

        public OverrideGraphicSettings SetCutBackgroundPatternId(ElementId fillPatternId)
        {
            CutBackgroundPatternId = fillPatternId;
            return this;
        }

        internal OverrideGraphicSettings Copy()
        {
            return (OverrideGraphicSettings)MemberwiseClone();
        }
    }
}
