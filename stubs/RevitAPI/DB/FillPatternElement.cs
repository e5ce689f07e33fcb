// Stand-in for the host's API, written from the add-in's calls.
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    /// <summary>A fill pattern element of the document.</summary>
    public class FillPatternElement : Element
    {
        private readonly FillPattern _pattern;

        /// <summary>A named fill pattern; used by tests.</summary>
        internal FillPatternElement(FillPattern pattern)
        {
            _pattern = pattern;
            Name = pattern.Name;
        }

        public FillPattern GetFillPattern()
        {
            return _pattern;
        }
    }

    /// <summary>A fill pattern: solid, or a set of line grids, for model or drafting use.</summary>
    public class FillPattern
    {
        private readonly List<FillGrid> _grids;

        /// <summary>A hatch of the given grids, or a solid fill when there are none; used by tests.</summary>
        internal FillPattern(string name, FillPatternTarget target, IEnumerable<FillGrid> grids)
        {
            Name = name;
            Target = target;
            _grids = (grids ?? Enumerable.Empty<FillGrid>()).ToList();
        }

        internal string Name { get; }

        public FillPatternTarget Target { get; }

        public bool IsSolidFill { get { return _grids.Count == 0; } }

        public IList<FillGrid> GetFillGrids()
        {
            return _grids.ToList();
        }
    }

    /// <summary>One family of parallel lines of a fill pattern (angle in radians, lengths in feet).</summary>
    public class FillGrid
    {
        private readonly List<double> _segments;

        /// <summary>A grid of lines; used by tests.</summary>
        internal FillGrid(double angle, double offset, double shift, IEnumerable<double> segments)
        {
            Angle = angle;
            Offset = offset;
            Shift = shift;
            _segments = (segments ?? Enumerable.Empty<double>()).ToList();
        }

        public double Angle { get; }

        public double Offset { get; }

        public double Shift { get; }

        public IList<double> GetSegments()
        {
            return _segments.ToList();
        }
    }
}
