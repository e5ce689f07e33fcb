// Stand-in for the host's API, written from the add-in's calls.
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Mechanical;

namespace Autodesk.Revit.Creation
{
    /// <summary>Annotations: dimensions, detail lines and room, space and area tags.</summary>
    public partial class Document
    {
        public Dimension NewDimension(View view, Line line, ReferenceArray references)
        {
            return NewDimension(view, line, references, null);
        }

        public Dimension NewDimension(View view, Line line, ReferenceArray references, DimensionType dimensionType)
        {
            if (view == null || line == null || references == null) throw new Autodesk.Revit.Exceptions.ArgumentException("Не заданы вид, линия или ссылки размера.");
            if (references.Size < 2) throw new Autodesk.Revit.Exceptions.ArgumentException("Для размера нужны хотя бы две ссылки.");
            if (view is View3D || view is ViewSheet || view.IsTemplate) throw new Autodesk.Revit.Exceptions.ArgumentException("На этом виде размер не создаётся.");
            var dimension = new Dimension(view, line, references.Cast<Reference>());
            if (dimensionType != null) dimension.TypeId = dimensionType.Id;
            return Owner.Add(dimension);
        }

        public DetailCurve NewDetailCurve(View view, Curve geometryCurve)
        {
            if (view == null || geometryCurve == null) throw new Autodesk.Revit.Exceptions.ArgumentException("Не заданы вид или кривая.");
            // Only 3D views and templates are refused here; unlike the host's API, which rejects a
            // curve that does not lie in the view's plane, this stub adds any curve to the
            // document.
            if (view is View3D || view.IsTemplate) throw new Autodesk.Revit.Exceptions.ArgumentException("На 3D-виде линии детализации не создаются.");
            return Owner.Add(new DetailCurve(view.Id, geometryCurve));
        }

        public RoomTag NewRoomTag(LinkElementId roomId, UV point, ElementId viewId)
        {
            var room = Owner.GetElement(roomId.HostElementId) as Room;
            if (room == null) throw new Autodesk.Revit.Exceptions.ArgumentException("Нет помещения с таким id.");
            return Owner.Add(new RoomTag(viewId, room.Id, At(point, Owner.GetElement(viewId) as View)));
        }

        public SpatialElementTag NewSpaceTag(Space space, UV point, View view)
        {
            if (space == null || view == null) throw new Autodesk.Revit.Exceptions.ArgumentException("Не заданы пространство или вид.");
            return Owner.Add(new SpaceTag(view.Id, space.Id, At(point, view)));
        }

        public SpatialElementTag NewAreaTag(ViewPlan areaView, Area area, UV point)
        {
            if (area == null || areaView == null) throw new Autodesk.Revit.Exceptions.ArgumentException("Не заданы зона или план зонирования.");
            return Owner.Add(new AreaTag(areaView.Id, area.Id, At(point, areaView)));
        }

        /// <summary>A plan point at the height of the view's level.</summary>
        private static XYZ At(UV point, View view)
        {
            return new XYZ(point.U, point.V, view?.GenLevel?.ProjectElevation ?? 0);
        }
    }
}
