// Stand-in for the host's API, written from the add-in's calls.
namespace Autodesk.Revit.DB
{
    /// <summary>The projection or cut graphics of a category or subcategory (a line style, for lines).</summary>
    public class GraphicsStyle : Element
    {
        /// <summary>The style of a category for one graphics style type; used by the stand-in and tests.</summary>
        internal GraphicsStyle(Category styleCategory, GraphicsStyleType styleType)
        {
            StyleCategory = styleCategory;
            StyleType = styleType;
            Name = styleCategory?.Name ?? string.Empty;
        }

        internal Category StyleCategory { get; }

        internal GraphicsStyleType StyleType { get; }
    }
}
