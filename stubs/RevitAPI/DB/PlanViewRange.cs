// Stand-in for the host's API, written from the add-in's calls.
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    /// <summary>A plan's view range: for each plane a level id (or a marker below) and an offset in feet.</summary>
    public class PlanViewRange
    {
        private readonly Dictionary<PlanViewPlane, ElementId> _levels = new Dictionary<PlanViewPlane, ElementId>();
        private readonly Dictionary<PlanViewPlane, double> _offsets = new Dictionary<PlanViewPlane, double>();

        /// <summary>Marker ids (no element has them): the plan's own level, the level above or below, no limit.</summary>
        public static ElementId Current { get { return new ElementId(-2); } }

        public static ElementId LevelAbove { get { return new ElementId(-3); } }

        public static ElementId LevelBelow { get { return new ElementId(-4); } }

        public static ElementId Unlimited { get { return new ElementId(-5); } }

        public ElementId GetLevelId(PlanViewPlane planViewPlane)
        {
            ElementId id;
            return _levels.TryGetValue(planViewPlane, out id) ? id : ElementId.InvalidElementId;
        }

        public double GetOffset(PlanViewPlane planViewPlane)
        {
            double offset;
            return _offsets.TryGetValue(planViewPlane, out offset) ? offset : 0;
        }

        public void SetLevelId(PlanViewPlane planViewPlane, ElementId levelId)
        {
            _levels[planViewPlane] = levelId;
        }

        public void SetOffset(PlanViewPlane planViewPlane, double offset)
        {
            _offsets[planViewPlane] = offset;
        }

        internal PlanViewRange Copy()
        {
            var copy = new PlanViewRange();
            foreach (var pair in _levels) copy._levels[pair.Key] = pair.Value;
            foreach (var pair in _offsets) copy._offsets[pair.Key] = pair.Value;
            return copy;
        }
    }
}
