// Stand-in for the host's API, written from the add-in's calls.
namespace Autodesk.Revit.DB
{
    /// <summary>A filled region type: its foreground and background fill patterns.</summary>
    public class FilledRegionType : ElementType
    {
        internal FilledRegionType() { }

        public ElementId ForegroundPatternId { get; set; } = ElementId.InvalidElementId;

        public ElementId BackgroundPatternId { get; set; } = ElementId.InvalidElementId;
    }
}
