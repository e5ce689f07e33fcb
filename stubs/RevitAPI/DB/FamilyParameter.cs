// Stand-in for the host's API, written from the add-in's calls.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    /// <summary>A parameter of a family document, with the element parameters associated with it.</summary>
    public class FamilyParameter
    {
        internal FamilyParameter(ElementId id, Definition definition, bool isInstance, Guid? guid)
        {
            Id = id;
            Definition = definition;
            IsInstance = isInstance;
            IsShared = guid.HasValue;
            GUID = guid ?? Guid.Empty;
        }

        /// <summary>Element parameters associated with this family parameter (tests add them).</summary>
        internal readonly List<Parameter> Associated = new List<Parameter>();

        public ElementId Id { get; }

        public Definition Definition { get; }

        public bool IsInstance { get; }

        public bool IsShared { get; }

        public Guid GUID { get; }

        public bool IsReporting { get; internal set; }

        public string Formula { get; internal set; }

        public IList<Parameter> AssociatedParameters { get { return Associated.ToList(); } }
    }
}
