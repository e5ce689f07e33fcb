using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace Evdefen.Commands.WallAssemblies
{
    /// <summary>
    /// One row of the left-hand groups grid: a layered cell of one core, or a single wall, built
    /// in WallAssemblyFinder.Find.
    /// </summary>
    internal sealed class WallAssemblyRow
    {
        public int Number { get; set; }
        /// <summary>
        /// Id of the core wall the group belongs to; zero for single walls, which have no core to
        /// split.
        /// </summary>
        public int CoreId { get; set; }
        public string Layers { get; set; }
        public string Length { get; set; }
        public string Segment { get; set; }
        public string Level { get; set; }
        public string Names { get; set; }
        public string TypeSignature { get; set; }
        public string TypeDescription { get; set; }
        public string Kind { get; set; }
        public double? CoreThicknessMm { get; set; }
        public string CoreParts { get; set; }
        public List<ElementId> Ids { get; set; } = new List<ElementId>();
        public bool HasSharedLayer { get; set; }
        public string Note { get; set; }
    }
}
