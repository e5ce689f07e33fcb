// Stand-in for the host's API, written from the add-in's calls.
using System;

namespace Autodesk.Revit.DB
{
    /// <summary>A field (column) of a schedule.</summary>
    public class ScheduleField
    {
        private readonly string _name;

        internal ScheduleField(ScheduleFieldId fieldId, string name)
        {
            FieldId = fieldId;
            _name = name;
        }

        public ScheduleFieldId FieldId { get; }

        public string GetName()
        {
            return _name;
        }
    }

    /// <summary>The id of a schedule field, compared by value.</summary>
    public class ScheduleFieldId : IEquatable<ScheduleFieldId>
    {
        internal ScheduleFieldId(int value) { Value = value; }

        internal int Value { get; }

        public bool Equals(ScheduleFieldId other) { return other != null && other.Value == Value; }

        public override bool Equals(object obj) { return Equals(obj as ScheduleFieldId); }

        public override int GetHashCode() { return Value; }
    }

    /// <summary>A parameter that a schedule can show as a field.</summary>
    public class SchedulableField
    {
        /// <summary>A schedulable parameter by its name; used by tests.</summary>
        internal SchedulableField(string name) { Name = name; }

        internal string Name { get; }

        public string GetName(Document document)
        {
            return Name;
        }
    }
}
