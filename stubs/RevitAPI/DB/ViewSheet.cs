// Stand-in for the host's API, written from the add-in's calls.
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    /// <summary>A sheet: a number, a paper outline (feet) and the viewports and schedules placed on it.</summary>
    public class ViewSheet : View
    {
        internal ViewSheet()
        {
            ViewType = ViewType.DrawingSheet;
            Scale = 1;
            // An A3 landscape sheet.
            Outline = new BoundingBoxUV(new UV(0, 0), new UV(420 / 304.8, 297 / 304.8));
        }

        /// <summary>An empty A3 sheet; used by tests.</summary>
        internal ViewSheet(string number, string name) : this()
        {
            SheetNumber = number;
            Name = name;
        }

        public string SheetNumber { get; set; } = string.Empty;

        public BoundingBoxUV Outline { get; internal set; }

        /// <summary>The views of the viewports on this sheet.</summary>
        public ISet<ElementId> GetAllPlacedViews()
        {
            var views = Document == null
                ? Enumerable.Empty<ElementId>()
                : Document.Elements.OfType<Viewport>().Where(v => v.SheetId == Id).Select(v => v.ViewId);
            return new HashSet<ElementId>(views);
        }

        internal override bool ShowsModel { get { return false; } }

        internal override void CopyFrom(View source)
        {
            base.CopyFrom(source);
            var sheet = source as ViewSheet;
            if (sheet != null) Outline = sheet.Outline;
        }
    }
}
