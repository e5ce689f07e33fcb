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
    public partial class Element : IDisposable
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

        public ElementId ChangeTypeId(ElementId typeId)
        {
            TypeId = typeId ?? ElementId.InvalidElementId;
            return Id;
        }

        /// <summary>The view that owns this view-specific element (InvalidElementId for model elements).</summary>
        public ElementId OwnerViewId { get; internal set; } = ElementId.InvalidElementId;

        public bool ViewSpecific { get { return OwnerViewId != ElementId.InvalidElementId; } }

        public ElementId LevelId { get; internal set; } = ElementId.InvalidElementId;

        public ElementId GroupId { get; internal set; } = ElementId.InvalidElementId;

        public ElementId AssemblyInstanceId { get; internal set; } = ElementId.InvalidElementId;

        public WorksetId WorksetId { get; internal set; } = new WorksetId(0);

        public DesignOption DesignOption { get; internal set; }

        public bool Pinned { get; set; }

        /// <summary>Ids of the views in which the element is hidden (IsHidden answers from it).</summary>
        internal readonly HashSet<ElementId> HiddenInViews = new HashSet<ElementId>();

        public bool IsHidden(View view) { return view != null && HiddenInViews.Contains(view.Id); }

        /// <summary>Materials of the element's geometry and those painted on its faces (GetMaterialIds answers from them).</summary>
        internal readonly List<ElementId> MaterialIds = new List<ElementId>();
        internal readonly List<ElementId> PaintMaterialIds = new List<ElementId>();

        public ICollection<ElementId> GetMaterialIds(bool returnPaintMaterials) { return (returnPaintMaterials ? PaintMaterialIds : MaterialIds).ToList(); }

        /// <summary>Whether deleting the element with this id deletes this one too (its type, its owner view, its group).</summary>
        internal virtual bool DependsOn(ElementId id)
        {
            return TypeId == id || OwnerViewId == id || GroupId == id;
        }

        /// <summary>Elements of the document that depend on this one (DependsOn) and pass the filter.</summary>
        public IList<ElementId> GetDependentElements(ElementFilter filter)
        {
            if (Document == null) return new List<ElementId>();
            return Document.Elements.Where(e => e.Id != Id && e.DependsOn(Id) && (filter == null || filter.Passes(e))).Select(e => e.Id).ToList();
        }

        public bool IsValidObject { get { return Document != null && Document.Contains(Id); } }

        /// <summary>
        /// Phase status from PHASE_CREATED / PHASE_DEMOLISHED and the document's phase order (Existing when the
        /// element has neither); an id that is not a phase of the document is refused.
        /// </summary>
        public ElementOnPhaseStatus GetPhaseStatus(ElementId phaseId)
        {
            var phases = Document == null ? new List<Phase>() : Document.Phases.Cast<Phase>().ToList();
            var index = phases.FindIndex(p => p.Id == phaseId);
            var created = phases.FindIndex(p => p.Id == get_Parameter(BuiltInParameter.PHASE_CREATED)?.AsElementId());
            var demolished = phases.FindIndex(p => p.Id == get_Parameter(BuiltInParameter.PHASE_DEMOLISHED)?.AsElementId());
            if (index < 0) throw new Autodesk.Revit.Exceptions.ArgumentException("The id " + phaseId + " is not a phase of the document.");
            if (created > index) return ElementOnPhaseStatus.Future;
            if (demolished >= 0 && demolished < index) return ElementOnPhaseStatus.Past;
            if (demolished == index) return ElementOnPhaseStatus.Demolished;
            if (created == index) return ElementOnPhaseStatus.New;
            return ElementOnPhaseStatus.Existing;
        }

        public ParameterSet Parameters { get { return new ParameterSet(AllParameters()); } }

        public IList<Parameter> GetParameters(string name) { return AllParameters().Where(p => p.Definition.Name == name).ToList(); }

        public IList<Parameter> GetOrderedParameters() { return AllParameters().ToList(); }

        public Parameter LookupParameter(string name)
        {
            return AllParameters().FirstOrDefault(p => p.Definition != null && p.Definition.Name == name);
        }

        public Parameter get_Parameter(BuiltInParameter parameter)
        {
            return ParameterList.FirstOrDefault(p => p.BuiltIn == parameter);
        }

        public Parameter get_Parameter(Guid guid)
        {
            return AllParameters().FirstOrDefault(p => p.IsShared && p.GUID == guid);
        }

        /// <summary>Adds (or returns the existing) parameter of this element; used by tests and the stand-in.</summary>
        internal Parameter AddParameter(string name, StorageType storageType, BuiltInParameter builtIn = BuiltInParameter.INVALID)
        {
            var existing = builtIn != BuiltInParameter.INVALID ? get_Parameter(builtIn) : ParameterList.FirstOrDefault(p => p.Definition.Name == name);
            if (existing != null) return existing;
            var parameter = new Parameter(this, new InternalDefinition(name, builtIn), storageType, builtIn);
            ParameterList.Add(parameter);
            return parameter;
        }

        /// <summary>Adds (or returns) the parameter of a project or shared parameter definition (Document.AddSharedParameter).</summary>
        internal Parameter AddParameter(InternalDefinition definition)
        {
            var existing = ParameterList.FirstOrDefault(p => p.Definition == definition);
            if (existing != null) return existing;
            var parameter = new Parameter(this, definition, definition.StorageType, BuiltInParameter.INVALID);
            ParameterList.Add(parameter);
            return parameter;
        }

        /// <summary>Own parameters plus those that the document's parameter bindings give this element's category.</summary>
        private IEnumerable<Parameter> AllParameters()
        {
            if (Document != null && Category != null)
            {
                foreach (var definition in Document.ParameterBindings.DefinitionsFor(this)) AddParameter(definition);
            }
            return ParameterList;
        }

        public void Dispose()
        {
        }
    }
}
