// Stand-in for the host's API, written from the add-in's calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.ApplicationServices;

namespace Autodesk.Revit.DB
{
    /// <summary>A stand-in document: it holds the elements that a test (or RevitHost) adds.</summary>
    public partial class Document
    {
        private readonly Dictionary<ElementId, Element> _elements = new Dictionary<ElementId, Element>();
        private int _nextId = 100000;
        private Autodesk.Revit.Creation.Document _create;
        private Application _application;
        private Settings _settings;
        private BindingMap _bindings;
        private WorksetTable _worksets;
        private bool _closed;
        private ProjectInfo _projectInfo;
        private ProjectLocation _location;

        public Autodesk.Revit.Creation.Document Create { get { return _create ?? (_create = new Autodesk.Revit.Creation.Document(this)); } }

        /// <summary>Adds an element, giving it an id and a unique id; used by tests and the stand-in's Create methods.</summary>
        internal T Add<T>(T element) where T : Element
        {
            if (element.Id == ElementId.InvalidElementId) element.Id = new ElementId(_nextId++);
            else _nextId = Math.Max(_nextId, element.Id.IntegerValue + 1);
            if (string.IsNullOrEmpty(element.UniqueId)) element.UniqueId = Guid.NewGuid().ToString() + "-" + element.Id.IntegerValue.ToString("x8");
            element.Document = this;
            _elements[element.Id] = element;
            return element;
        }

        /// <summary>A fresh element id (for things that are not elements of the document, e.g. subcategories).</summary>
        internal int NewId() { return _nextId++; }

        /// <summary>Every element of the document, in the order they were added.</summary>
        internal IEnumerable<Element> Elements { get { return _elements.Values.OrderBy(e => e.Id.IntegerValue).ToList(); } }

        internal bool Contains(ElementId id) { return id != null && _elements.ContainsKey(id); }

        public Element GetElement(ElementId id)
        {
            Element element;
            return id != null && _elements.TryGetValue(id, out element) ? element : null;
        }

        public Element GetElement(string uniqueId)
        {
            return _elements.Values.FirstOrDefault(e => e.UniqueId == uniqueId);
        }

        /// <summary>The element a reference points to; the reference's element id comes from ElementIdOf (with the geometry types).</summary>
        public Element GetElement(Reference reference)
        {
            ElementId id = null;
            if (reference != null) ElementIdOf(reference, ref id);
            return GetElement(id);
        }

        partial void ElementIdOf(Reference reference, ref ElementId id);

        /// <summary>Deletes the element and what depends on it (elements whose DependsOn names it); returns all deleted ids.</summary>
        public ICollection<ElementId> Delete(ElementId id)
        {
            var deleted = new List<ElementId>();
            Remove(id, deleted);
            return deleted;
        }

        public ICollection<ElementId> Delete(ICollection<ElementId> ids)
        {
            var deleted = new List<ElementId>();
            foreach (var id in ids.ToList()) Remove(id, deleted);
            return deleted;
        }

        private void Remove(ElementId id, List<ElementId> deleted)
        {
            Element element;
            if (id == null || !_elements.TryGetValue(id, out element)) return;
            _elements.Remove(id);
            deleted.Add(id);
            foreach (var dependent in _elements.Values.Where(e => e.DependsOn(id)).ToList()) Remove(dependent.Id, deleted);
        }

        /// <summary>The application the document belongs to (a new one of its own unless a test or RevitHost gave it one).</summary>
        public Application Application
        {
            get
            {
                if (_application == null) new Application().AddDocument(this);
                return _application;
            }
            internal set { _application = value; }
        }

        private static int _untitled;

        /// <summary>"Проект1", "Проект2"... for documents a test does not name.</summary>
        public string Title { get; internal set; } = "Проект" + System.Threading.Interlocked.Increment(ref _untitled);

        public string PathName { get; internal set; } = string.Empty;

        public bool IsFamilyDocument { get; internal set; }

        public bool IsWorkshared { get; internal set; }

        public bool IsReadOnly { get; internal set; }

        public bool IsLinked { get; internal set; }

        public bool IsValidObject { get { return !_closed; } }

        /// <summary>True while a transaction of the document is open.</summary>
        public bool IsModifiable { get { return OpenTransactions > 0; } }

        internal int OpenTransactions { get; set; }

        public Settings Settings { get { return _settings ?? (_settings = new Settings(this)); } }

        public BindingMap ParameterBindings { get { return _bindings ?? (_bindings = new BindingMap(this)); } }

        /// <summary>The document's phases in project order: the Phase elements in the order they were added.</summary>
        public PhaseArray Phases { get { return new PhaseArray(Elements.OfType<Phase>()); } }

        /// <summary>The project information element (added on first use unless a test added one; same id and unique id ever after).</summary>
        public ProjectInfo ProjectInformation
        {
            get { return Elements.OfType<ProjectInfo>().FirstOrDefault() ?? Add(_projectInfo ?? (_projectInfo = new ProjectInfo())); }
        }

        /// <summary>The active project location (added on first use unless a test added one).</summary>
        public ProjectLocation ActiveProjectLocation
        {
            get { return Elements.OfType<ProjectLocation>().FirstOrDefault() ?? Add(_location ?? (_location = new ProjectLocation())); }
        }

        public WorksetTable GetWorksetTable() { return _worksets ?? (_worksets = new WorksetTable(this)); }

        public void Regenerate()
        {
        }

        public bool Close(bool saveModified)
        {
            _closed = true;
            _application?.RemoveDocument(this);
            return true;
        }

        /// <summary>Writes the document as a text file (one line per element) and takes the new path and title.</summary>
        public void SaveAs(string filepath, SaveAsOptions options)
        {
            if (File.Exists(filepath) && (options == null || !options.OverwriteExistingFile))
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("The file " + filepath + " already exists.");
            File.WriteAllLines(filepath, Elements.Select(e => e.Id.IntegerValue + "\t" + e.GetType().Name + "\t" + e.Name));
            PathName = filepath;
            Title = Path.GetFileNameWithoutExtension(filepath);
        }

        /// <summary>Gives the document a shared parameter (a SharedParameterElement); returns its definition, to bind or add to elements.</summary>
        internal InternalDefinition AddSharedParameter(string name, Guid guid, ForgeTypeId dataType)
        {
            var definition = new InternalDefinition(name, BuiltInParameter.INVALID) { Guid = guid, DataType = dataType ?? new ForgeTypeId("") };
            var element = Add(new SharedParameterElement(definition, guid));
            definition.Id = element.Id;
            return definition;
        }

        /// <summary>Failures posted in the open transaction; its commit hands them to the failures preprocessor.</summary>
        internal readonly List<FailureMessageAccessor> PendingFailures = new List<FailureMessageAccessor>();

        internal void PostFailure(FailureSeverity severity, string text) { PendingFailures.Add(new FailureMessageAccessor(severity, text)); }

        /// <summary>
        /// Runs the preprocessor on the posted failures: false (roll back) when it asks for a rollback or an error is
        /// left; warnings that are left are dropped.
        /// </summary>
        internal bool ProcessFailures(IFailuresPreprocessor preprocessor)
        {
            if (PendingFailures.Count == 0) return true;
            var result = preprocessor == null ? FailureProcessingResult.Continue : preprocessor.PreprocessFailures(new FailuresAccessor(PendingFailures));
            var commit = result != FailureProcessingResult.ProceedWithRollBack && PendingFailures.All(f => f.GetSeverity() != FailureSeverity.Error);
            PendingFailures.Clear();
            return commit;
        }

        /// <summary>The element set, parameter values, type ids, parameter bindings and worksets, for a rollback.</summary>
        internal Snapshot TakeSnapshot() { return new Snapshot(this); }

        internal sealed class Snapshot
        {
            private readonly Document _document;
            private readonly Dictionary<ElementId, Element> _elements;
            private readonly Dictionary<Element, List<Parameter>> _parameters = new Dictionary<Element, List<Parameter>>();
            private readonly Dictionary<Parameter, object> _values = new Dictionary<Parameter, object>();
            private readonly Dictionary<Element, ElementId> _types = new Dictionary<Element, ElementId>();
            private readonly List<KeyValuePair<Definition, ElementBinding>> _bindings;
            private readonly List<Workset> _worksets;

            internal Snapshot(Document document)
            {
                _document = document;
                _elements = new Dictionary<ElementId, Element>(document._elements);
                _bindings = document.ParameterBindings.Items.ToList();
                _worksets = document.GetWorksetTable().Worksets.ToList();
                foreach (var element in _elements.Values)
                {
                    _parameters[element] = element.ParameterList.ToList();
                    _types[element] = element.TypeId;
                    foreach (var parameter in element.ParameterList) _values[parameter] = parameter.Value;
                }
            }

            internal IEnumerable<ElementId> Added { get { return _document._elements.Keys.Where(id => !_elements.ContainsKey(id)).ToList(); } }

            internal void Restore()
            {
                _document._elements.Clear();
                foreach (var pair in _elements) _document._elements[pair.Key] = pair.Value;
                foreach (var element in _elements.Values)
                {
                    element.ParameterList.Clear();
                    element.ParameterList.AddRange(_parameters[element]);
                    element.TypeId = _types[element];
                }
                foreach (var pair in _values) pair.Key.Value = pair.Value;
                _document.ParameterBindings.Items.Clear();
                _document.ParameterBindings.Items.AddRange(_bindings);
                _document.GetWorksetTable().Worksets.Clear();
                _document.GetWorksetTable().Worksets.AddRange(_worksets);
            }
        }
    }
}
