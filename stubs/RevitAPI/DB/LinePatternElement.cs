// Stand-in for the host's API, written from the add-in's calls.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    /// <summary>A line pattern element of the document.</summary>
    public class LinePatternElement : Element
    {
        private readonly List<LinePatternSegment> _segments;

        /// <summary>A named line pattern; used by tests.</summary>
        internal LinePatternElement(LinePattern pattern)
        {
            Name = pattern.Name;
            _segments = pattern.GetSegments().ToList();
        }

        /// <summary>The id Revit reports for the solid line, which is no element (negative).</summary>
        public static ElementId GetSolidPatternId()
        {
            return new ElementId(-6);
        }

        public static LinePatternElement Create(Document document, LinePattern linePattern)
        {
            if (document.Elements.OfType<LinePatternElement>().Any(p => p.Name == linePattern.Name))
                throw new Autodesk.Revit.Exceptions.ArgumentException("Образец линии с таким именем уже есть.");
            return document.Add(new LinePatternElement(linePattern));
        }

        public LinePattern GetLinePattern()
        {
            var pattern = new LinePattern(Name);
            pattern.SetSegments(_segments);
            return pattern;
        }
    }

    /// <summary>A line pattern: a name and its dash, space and dot segments.</summary>
    public class LinePattern : IDisposable
    {
        private List<LinePatternSegment> _segments = new List<LinePatternSegment>();

        public LinePattern(string name)
        {
            Name = name;
        }

        internal string Name { get; }

        public IList<LinePatternSegment> GetSegments()
        {
            return _segments.ToList();
        }

        public void SetSegments(IList<LinePatternSegment> segments)
        {
            _segments = segments.ToList();
        }

        public void Dispose()
        {
        }
    }

    /// <summary>One segment of a line pattern (length in feet).</summary>
    public class LinePatternSegment
    {
        public LinePatternSegment(LinePatternSegmentType type, double length)
        {
            Type = type;
            Length = length;
        }

        public LinePatternSegmentType Type { get; }

        public double Length { get; }
    }
}
