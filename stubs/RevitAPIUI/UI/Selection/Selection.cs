// Stand-in for the host's API, written from the add-in's calls.
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.UI.Selection
{
    /// <summary>
    /// The selected ids, and the user's answers to pick requests: a test queues them in order
    /// (EnqueuePick for PickObject, EnqueuePicks for PickObjects, EnqueuePoint for PickPoint).
    /// A pick with nothing queued is the user pressing Esc: OperationCanceledException.
    /// </summary>
    public class Selection
    {
        private readonly List<ElementId> _ids = new List<ElementId>();
        private readonly Queue<object> _answers = new Queue<object>();

        internal Selection()
        {
        }

        internal void EnqueuePick(Reference reference)
        {
            _answers.Enqueue(reference);
        }

        internal void EnqueuePicks(params Reference[] references)
        {
            _answers.Enqueue(references.ToList());
        }

        internal void EnqueuePoint(XYZ point)
        {
            _answers.Enqueue(point);
        }

        internal int QueuedAnswers { get { return _answers.Count; } }

        public ICollection<ElementId> GetElementIds()
        {
            return _ids.ToList();
        }

        public void SetElementIds(ICollection<ElementId> elementIds)
        {
            _ids.Clear();
            _ids.AddRange(elementIds.Distinct());
        }

        public Reference PickObject(ObjectType objectType, string statusPrompt)
        {
            return Next<Reference>();
        }

        public Reference PickObject(ObjectType objectType, ISelectionFilter selectionFilter, string statusPrompt)
        {
            return Next<Reference>();
        }

        public IList<Reference> PickObjects(ObjectType objectType, ISelectionFilter selectionFilter, string statusPrompt)
        {
            return Next<List<Reference>>();
        }

        public XYZ PickPoint(ObjectSnapTypes snapSettings, string statusPrompt)
        {
            return Next<XYZ>();
        }

        private T Next<T>() where T : class
        {
            if (_answers.Count == 0) throw new Autodesk.Revit.Exceptions.OperationCanceledException("The user cancelled the pick.");
            var answer = _answers.Dequeue();
            var typed = answer as T;
            if (typed == null)
                throw new System.InvalidOperationException("The next queued pick answer is " + (answer == null ? "null" : answer.GetType().Name) + ", not " + typeof(T).Name + ".");
            return typed;
        }
    }
}
