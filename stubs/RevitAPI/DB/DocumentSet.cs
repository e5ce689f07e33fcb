// Stand-in for the host's API, written from the add-in's calls.
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class DocumentSet : IEnumerable
    {
        private readonly List<Document> _documents;

        internal DocumentSet(IEnumerable<Document> documents) { _documents = documents.ToList(); }

        public IEnumerator GetEnumerator() { return _documents.GetEnumerator(); }
    }
}
