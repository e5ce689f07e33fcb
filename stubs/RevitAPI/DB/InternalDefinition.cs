// Stand-in for the host's API, written from the add-in's calls.
using System;

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// The definition of a parameter inside a document: built-in ones have the enum's number as id, shared and
    /// project ones the id of their ParameterElement, other named ones a positive id of their own.
    /// </summary>
    public class InternalDefinition : Definition
    {
        private static int _nextId = 1;

        internal InternalDefinition(string name, BuiltInParameter builtIn) : base(name)
        {
            BuiltInParameter = builtIn;
            Id = builtIn != BuiltInParameter.INVALID ? new ElementId(builtIn) : new ElementId(System.Threading.Interlocked.Increment(ref _nextId) + 900000000);
        }

        public ElementId Id { get; internal set; }

        internal BuiltInParameter BuiltInParameter { get; }

        /// <summary>GUID of a shared parameter definition (Guid.Empty for others).</summary>
        internal Guid Guid { get; set; }

        public bool VariesAcrossGroups { get; private set; }

        public void SetAllowVaryBetweenGroups(Document document, bool allowVaryBetweenGroups)
        {
            VariesAcrossGroups = allowVaryBetweenGroups;
        }
    }
}
