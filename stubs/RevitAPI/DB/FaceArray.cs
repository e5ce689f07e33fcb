// Stand-in for the host's API, written from the add-in's calls.
using System.Collections;
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public class FaceArray : IEnumerable
    {
        private readonly List<Face> _faces;

        internal FaceArray(List<Face> faces) { _faces = faces; }

        public int Size { get { return _faces.Count; } }

        public IEnumerator GetEnumerator() { return _faces.GetEnumerator(); }
    }
}
