// Stand-in for the host's API, written from the add-in's calls.
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    /// <summary>A straight edge of a solid.</summary>
    public class Edge : GeometryObject
    {
        internal Edge(XYZ start, XYZ end)
        {
            Start = start;
            End = end;
        }

        internal XYZ Start { get; }

        internal XYZ End { get; }

        public IList<XYZ> Tessellate() { return new List<XYZ> { Start, End }; }
    }
}
