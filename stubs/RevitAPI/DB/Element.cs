// Stand-in for the host's API, written from the add-in's calls.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// An element of a stand-in document. Tests and RevitHost build models through the internal members;
    /// the add-in sees the public ones.
    /// </summary>
    public partial class Element
    {
        internal readonly List<Parameter> ParameterList = new List<Parameter>();

        public Document Document { get; internal set; }

        public ElementId Id { get; internal set; } = ElementId.InvalidElementId;

        public string UniqueId { get; internal set; }

        public virtual string Name { get; set; } = string.Empty;

        public Category Category { get; internal set; }

        /// <summary>Type of this element (InvalidElementId when it has none).</summary>
        internal ElementId TypeId = ElementId.InvalidElementId;

        public ElementId GetTypeId() { return TypeId; }

        /// <summary>The view that owns this view-specific element (InvalidElementId for model elements).</summary>
        public ElementId OwnerViewId { get; internal set; } = ElementId.InvalidElementId;

        /// <summary>Whether deleting the element with this id deletes this one too (its type, its owner view).</summary>
        internal virtual bool DependsOn(ElementId id)
        {
            return TypeId == id || OwnerViewId == id;
        }

        public bool IsValidObject { get { return Document != null && Document.Contains(Id); } }

        public Parameter LookupParameter(string name)
        {
            return ParameterList.FirstOrDefault(p => p.Definition != null && p.Definition.Name == name);
        }

        public Parameter get_Parameter(BuiltInParameter parameter)
        {
            return ParameterList.FirstOrDefault(p => p.BuiltIn == parameter);
        }

        /// <summary>Adds (or returns the existing) parameter of this element; used by tests and the stand-in.</summary>
        internal Parameter AddParameter(string name, StorageType storageType, BuiltInParameter builtIn = BuiltInParameter.INVALID)
        {
            var existing = builtIn != BuiltInParameter.INVALID ? get_Parameter(builtIn) : LookupParameter(name);
            if (existing != null) return existing;
            var parameter = new Parameter(this, new Definition(name), storageType, builtIn);
            ParameterList.Add(parameter);
            return parameter;
        }
    }
}
