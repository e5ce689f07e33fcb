// Stand-in for the host's API, written from the add-in's calls.
namespace Autodesk.Revit.DB
{
    /// <summary>A dimension type; its text size is a parameter (TEXT_SIZE).</summary>
    public class DimensionType : ElementType
    {
        public DimensionStyleType StyleType { get; internal set; } = DimensionStyleType.Linear;
    }
}
