// Stand-in for the host's API, written from the add-in's calls.
using System;

namespace Autodesk.Revit.DB
{
    /// <summary>An element's id: compared by value, as the add-in keys dictionaries and sets by it.</summary>
    public class ElementId : IEquatable<ElementId>, IComparable<ElementId>
    {
        public ElementId(int id) { IntegerValue = id; }

        public ElementId(BuiltInCategory category) : this((int)category) { }

        public ElementId(BuiltInParameter parameter) : this((int)parameter) { }

        public static ElementId InvalidElementId { get { return new ElementId(-1); } }

        public int IntegerValue { get; }

        public bool Equals(ElementId other) { return !ReferenceEquals(other, null) && other.IntegerValue == IntegerValue; }

        public override bool Equals(object obj) { return Equals(obj as ElementId); }

        public override int GetHashCode() { return IntegerValue; }

        public int CompareTo(ElementId other) { return IntegerValue.CompareTo(other == null ? int.MinValue : other.IntegerValue); }

        public override string ToString() { return IntegerValue.ToString(); }

        public static bool operator ==(ElementId a, ElementId b) { return ReferenceEquals(a, null) ? ReferenceEquals(b, null) : a.Equals(b); }

        public static bool operator !=(ElementId a, ElementId b) { return !(a == b); }
    }
}
