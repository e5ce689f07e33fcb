// Stand-in for the host's API, written from the add-in's calls.
using System;
using System.Linq;

namespace Autodesk.Revit.DB
{
    /// <summary>A floor, ceiling, structural or area plan on a level, with its view range.</summary>
    public class ViewPlan : View
    {
        private PlanViewRange _viewRange = new PlanViewRange();

        internal ViewPlan() { }

        /// <summary>
        /// A plan of a level looking down, crop box 100 ft square around the origin, view range on the level:
        /// top 7.5 ft, cut 4 ft, bottom and depth 0 ft; used by tests.
        /// </summary>
        internal ViewPlan(Level level, string name, ViewType viewType = ViewType.FloorPlan) : base(viewType, name)
        {
            GenLevel = level;
            var z = level == null ? 0 : level.ProjectElevation;
            Origin = new XYZ(0, 0, z);
            CropBox = new BoundingBoxXYZ { Min = new XYZ(-50, -50, z), Max = new XYZ(50, 50, z) };
            var levelId = level == null ? PlanViewRange.Current : level.Id;
            foreach (PlanViewPlane plane in Enum.GetValues(typeof(PlanViewPlane))) _viewRange.SetLevelId(plane, levelId);
            _viewRange.SetOffset(PlanViewPlane.TopClipPlane, 7.5);
            _viewRange.SetOffset(PlanViewPlane.CutPlane, 4);
        }

        /// <summary>A floor plan of the level, set up as the test constructor does, named after the level.</summary>
        public static ViewPlan Create(Document document, ElementId viewFamilyTypeId, ElementId levelId)
        {
            var level = document.GetElement(levelId) as Level;
            if (level == null) throw new Autodesk.Revit.Exceptions.ArgumentException("Не задан уровень плана.");
            return Place(document, new ViewPlan(level, string.Empty), viewFamilyTypeId, level.Name);
        }

        /// <summary>A copy of the view range; change it and give it back with SetViewRange.</summary>
        public PlanViewRange GetViewRange()
        {
            return _viewRange.Copy();
        }

        public void SetViewRange(PlanViewRange viewRange)
        {
            _viewRange = viewRange.Copy();
        }

        internal override void CopyFrom(View source)
        {
            base.CopyFrom(source);
            var plan = source as ViewPlan;
            if (plan != null) _viewRange = plan._viewRange.Copy();
        }

        /// <summary>A plan cuts by its crop box in plan only, and in height by its view range.</summary>
        internal override bool WithinExtents(BoundingBoxXYZ box)
        {
            var crop = CropBox;
            if (CropBoxActive && crop != null && !Overlaps(box, crop, false)) return false;
            var low = Elevation(PlanViewPlane.ViewDepthPlane, double.NegativeInfinity);
            var bottom = Elevation(PlanViewPlane.BottomClipPlane, double.NegativeInfinity);
            var top = Elevation(PlanViewPlane.TopClipPlane, double.PositiveInfinity);
            const double tolerance = 1e-6;
            var corners = Corners(box);
            return corners.Max(p => p.Z) >= Math.Min(low, bottom) - tolerance && corners.Min(p => p.Z) <= top + tolerance;
        }

        /// <summary>The elevation of a view range plane; unlimited or unresolved planes give the fallback.</summary>
        internal double Elevation(PlanViewPlane plane, double unlimited)
        {
            var id = _viewRange.GetLevelId(plane);
            if (id == null || id == PlanViewRange.Unlimited || id == ElementId.InvalidElementId) return unlimited;
            var level = Document?.GetElement(id) as Level;
            if (level == null && id == PlanViewRange.Current) level = GenLevel;
            if (level == null && GenLevel != null && Document != null && (id == PlanViewRange.LevelAbove || id == PlanViewRange.LevelBelow))
            {
                var levels = Document.Elements.OfType<Level>();
                level = id == PlanViewRange.LevelAbove
                    ? levels.Where(x => x.Elevation > GenLevel.Elevation).OrderBy(x => x.Elevation).FirstOrDefault()
                    : levels.Where(x => x.Elevation < GenLevel.Elevation).OrderByDescending(x => x.Elevation).FirstOrDefault();
            }
            return level == null ? unlimited : level.ProjectElevation + _viewRange.GetOffset(plane);
        }
    }
}
