// Stand-in for the host's API, written from the add-in's calls.
using System;

namespace Autodesk.Revit.DB
{
    /// <summary>A workset's id, compared by value.</summary>
    public class WorksetId : IEquatable<WorksetId>
    {
        public WorksetId(int id) { IntegerValue = id; }

        public int IntegerValue { get; }

        public bool Equals(WorksetId other) { return !ReferenceEquals(other, null) && other.IntegerValue == IntegerValue; }

        public override bool Equals(object obj) { return Equals(obj as WorksetId); }

        public override int GetHashCode() { return IntegerValue; }

        public override string ToString() { return IntegerValue.ToString(); }

        public static bool operator ==(WorksetId a, WorksetId b) { return ReferenceEquals(a, null) ? ReferenceEquals(b, null) : a.Equals(b); }

        public static bool operator !=(WorksetId a, WorksetId b) { return !(a == b); }
    }
}
