// Stand-in for the host's API, written from the add-in's calls.
using System.Collections;
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public class ReferenceArray : IEnumerable
    {
        internal List<Reference> Items { get; } = new List<Reference>();

        public int Size { get { return Items.Count; } }

        public void Append(Reference reference) { Items.Add(reference); }

        public IEnumerator GetEnumerator() { return Items.GetEnumerator(); }
    }
}
