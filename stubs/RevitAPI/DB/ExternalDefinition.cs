// Stand-in for the host's API, written from the add-in's calls.
using System;

namespace Autodesk.Revit.DB
{
    /// <summary>A definition of a shared parameter file.</summary>
    public class ExternalDefinition : Definition
    {
        internal ExternalDefinition(string name) : base(name) { }

        public Guid GUID { get; internal set; }

        internal string Description { get; set; }

        internal bool Visible { get; set; } = true;

        internal bool UserModifiable { get; set; } = true;
    }
}
