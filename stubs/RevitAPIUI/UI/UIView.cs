// Stand-in for the host's API, written from the add-in's calls.
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.UI
{
    /// <summary>
    /// An open view window: a fixed window rectangle (1280 x 720 at the origin unless set) and the
    /// zoom corners last given to ZoomAndCenterRectangle (none until then).
    /// </summary>
    public class UIView
    {
        private readonly List<XYZ> _zoomCorners = new List<XYZ>();

        internal UIView(ElementId viewId)
        {
            ViewId = viewId;
        }

        public ElementId ViewId { get; }

        internal System.Drawing.Rectangle WindowRectangle { get; set; } = new System.Drawing.Rectangle(0, 0, 1280, 720);

        public System.Drawing.Rectangle GetWindowRectangle()
        {
            return WindowRectangle;
        }

        public IList<XYZ> GetZoomCorners()
        {
            return new List<XYZ>(_zoomCorners);
        }

        public void ZoomAndCenterRectangle(XYZ viewCorner1, XYZ viewCorner2)
        {
            _zoomCorners.Clear();
            _zoomCorners.Add(viewCorner1);
            _zoomCorners.Add(viewCorner2);
        }
    }
}
