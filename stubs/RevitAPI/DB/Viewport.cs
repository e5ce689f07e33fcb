// Stand-in for the host's API, written from the add-in's calls.
using System;
using System.Linq;

namespace Autodesk.Revit.DB
{
    /// <summary>A view placed on a sheet: its box is the view's crop box at the view's scale, around a centre.</summary>
    public class Viewport : Element
    {
        internal Viewport(ElementId sheetId, ElementId viewId, XYZ boxCenter)
        {
            SheetId = sheetId;
            ViewId = viewId;
            OwnerViewId = sheetId;
            Location = new LocationPoint(boxCenter);
        }

        public ElementId SheetId { get; }

        public ElementId ViewId { get; }

        /// <summary>The centre of the viewport on the sheet (paper feet); it is the point of its Location, so moving the viewport moves it.</summary>
        internal XYZ BoxCenter { get { return ((LocationPoint)Location).Point; } }

        public static Viewport Create(Document document, ElementId viewSheetId, ElementId viewId, XYZ point)
        {
            if (!(document.GetElement(viewSheetId) is ViewSheet)) throw new Autodesk.Revit.Exceptions.ArgumentException("Нет листа с таким id.");
            var view = document.GetElement(viewId) as View;
            if (view == null || view is ViewSheet || view.IsTemplate) throw new Autodesk.Revit.Exceptions.ArgumentException("Вид нельзя разместить на листе.");
            if (document.Elements.OfType<Viewport>().Any(v => v.ViewId == viewId))
                throw new Autodesk.Revit.Exceptions.ArgumentException("Вид уже размещён на листе.");
            return document.Add(new Viewport(viewSheetId, viewId, point));
        }

        /// <summary>The box on the sheet: the view's crop box (or 100 mm square) divided by its scale.</summary>
        public Outline GetBoxOutline()
        {
            var view = Document?.GetElement(ViewId) as View;
            double halfWidth = 50 / 304.8, halfHeight = 50 / 304.8;
            var crop = view?.CropBox;
            if (crop != null)
            {
                var scale = Math.Max(1, view.Scale);
                halfWidth = (crop.Max.X - crop.Min.X) / scale / 2;
                halfHeight = (crop.Max.Y - crop.Min.Y) / scale / 2;
            }
            return new Outline(new XYZ(BoxCenter.X - halfWidth, BoxCenter.Y - halfHeight, 0),
                new XYZ(BoxCenter.X + halfWidth, BoxCenter.Y + halfHeight, 0));
        }

        internal override bool DependsOn(ElementId id)
        {
            return base.DependsOn(id) || ViewId == id;
        }
    }
}
