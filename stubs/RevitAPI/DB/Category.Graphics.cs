// Stand-in for the host's API, written from the add-in's calls.
using System.Collections.Generic;
namespace Autodesk.Revit.DB
{
    /// <summary>Object-style graphics: line colour; per style type line weight, line pattern and graphics style (made on first request, a subcategory's style is an element of its document).</summary>
    public partial class Category
    {
        private readonly Dictionary<GraphicsStyleType, int?> _lineWeights = new Dictionary<GraphicsStyleType, int?>();
        private readonly Dictionary<GraphicsStyleType, ElementId> _linePatterns = new Dictionary<GraphicsStyleType, ElementId>();
        private readonly Dictionary<GraphicsStyleType, GraphicsStyle> _styles = new Dictionary<GraphicsStyleType, GraphicsStyle>();
        public Color LineColor { get; set; } = new Color(0, 0, 0);
        public int? GetLineWeight(GraphicsStyleType graphicsStyleType) { int? w; return _lineWeights.TryGetValue(graphicsStyleType, out w) ? w : null; }
        public void SetLineWeight(int lineWeight, GraphicsStyleType graphicsStyleType) { _lineWeights[graphicsStyleType] = lineWeight; }
        public ElementId GetLinePatternId(GraphicsStyleType graphicsStyleType) { ElementId id; return _linePatterns.TryGetValue(graphicsStyleType, out id) ? id : ElementId.InvalidElementId; }
        public void SetLinePatternId(ElementId linePatternId, GraphicsStyleType graphicsStyleType) { _linePatterns[graphicsStyleType] = linePatternId; }
        public GraphicsStyle GetGraphicsStyle(GraphicsStyleType graphicsStyleType)
        {
            GraphicsStyle style;
            if (!_styles.TryGetValue(graphicsStyleType, out style))
            {
                style = new GraphicsStyle(this, graphicsStyleType);
                if (Owner != null) Owner.Add(style);
                _styles[graphicsStyleType] = style;
            }
            return style;
        }
    }
}
