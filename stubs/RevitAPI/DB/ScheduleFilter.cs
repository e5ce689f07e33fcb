// Stand-in for the host's API, written from the add-in's calls.
namespace Autodesk.Revit.DB
{
    /// <summary>A schedule filter: a field, a filter type and an optional string, number or element id value.</summary>
    public class ScheduleFilter
    {
        private readonly object _value;

        public ScheduleFilter(ScheduleFieldId fieldId, ScheduleFilterType filterType)
        {
            FieldId = fieldId;
            FilterType = filterType;
        }

        public ScheduleFilter(ScheduleFieldId fieldId, ScheduleFilterType filterType, string value) : this(fieldId, filterType) { _value = value; }

        public ScheduleFilter(ScheduleFieldId fieldId, ScheduleFilterType filterType, double value) : this(fieldId, filterType) { _value = value; }

        public ScheduleFilter(ScheduleFieldId fieldId, ScheduleFilterType filterType, int value) : this(fieldId, filterType) { _value = value; }

        public ScheduleFilter(ScheduleFieldId fieldId, ScheduleFilterType filterType, ElementId value) : this(fieldId, filterType) { _value = value; }

        public ScheduleFieldId FieldId { get; }

        public ScheduleFilterType FilterType { get; }

        public bool IsStringValue { get { return _value is string; } }

        public bool IsDoubleValue { get { return _value is double; } }

        public bool IsIntegerValue { get { return _value is int; } }

        public bool IsElementIdValue { get { return _value is ElementId; } }

        public string GetStringValue() { return (string)Value(IsStringValue); }

        public double GetDoubleValue() { return (double)Value(IsDoubleValue); }

        public int GetIntegerValue() { return (int)Value(IsIntegerValue); }

        public ElementId GetElementIdValue() { return (ElementId)Value(IsElementIdValue); }

        private object Value(bool matches)
        {
            if (!matches) throw new Autodesk.Revit.Exceptions.InvalidOperationException("У фильтра значение другого типа.");
            return _value;
        }
    }
}
