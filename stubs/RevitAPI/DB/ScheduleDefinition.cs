// Stand-in for the host's API, written from the add-in's calls.
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    /// <summary>What a schedule lists: its category, fields in order, filters, sorting and grouping.</summary>
    public class ScheduleDefinition
    {
        private readonly List<ScheduleField> _fields = new List<ScheduleField>();
        private readonly List<ScheduleFilter> _filters = new List<ScheduleFilter>();
        private readonly List<ScheduleSortGroupField> _sortGroupFields = new List<ScheduleSortGroupField>();
        private int _nextFieldId;

        internal ScheduleDefinition() { }

        public ElementId CategoryId { get; internal set; } = ElementId.InvalidElementId;

        public bool IsKeySchedule { get; internal set; }

        public bool IsItemized { get; set; } = true;

        /// <summary>The fields that AddField can add; tests fill it.</summary>
        internal List<SchedulableField> SchedulableFields { get; } = new List<SchedulableField>();

        public IList<SchedulableField> GetSchedulableFields()
        {
            return SchedulableFields.ToList();
        }

        public ScheduleField AddField(SchedulableField schedulableField)
        {
            // Any SchedulableField is accepted here, even one not listed in SchedulableFields;
            // Revit throws an ArgumentException when the field is not a valid schedulable field
            // for the schedule.
            var field = new ScheduleField(new ScheduleFieldId(_nextFieldId++), schedulableField.Name);
            _fields.Add(field);
            return field;
        }

        public ScheduleField GetField(ScheduleFieldId fieldId)
        {
            var field = _fields.FirstOrDefault(f => f.FieldId.Equals(fieldId));
            if (field == null) throw new Autodesk.Revit.Exceptions.ArgumentException("В спецификации нет такого поля.");
            return field;
        }

        public IList<ScheduleFieldId> GetFieldOrder()
        {
            return _fields.Select(f => f.FieldId).ToList();
        }

        /// <summary>Reorders the fields; the order must name each field once.</summary>
        public void SetFieldOrder(IList<ScheduleFieldId> fieldIds)
        {
            if (fieldIds.Count != _fields.Count || fieldIds.Distinct().Count() != _fields.Count)
                throw new Autodesk.Revit.Exceptions.ArgumentException("Порядок должен содержать каждое поле один раз.");
            var ordered = fieldIds.Select(GetField).ToList();
            _fields.Clear();
            _fields.AddRange(ordered);
        }

        public IList<ScheduleFilter> GetFilters()
        {
            return _filters.ToList();
        }

        public void AddFilter(ScheduleFilter filter)
        {
            GetField(filter.FieldId);
            _filters.Add(filter);
        }

        public void ClearFilters()
        {
            _filters.Clear();
        }

        public IList<ScheduleSortGroupField> GetSortGroupFields()
        {
            return _sortGroupFields.ToList();
        }

        public void AddSortGroupField(ScheduleSortGroupField schedulableSortGroupField)
        {
            GetField(schedulableSortGroupField.FieldId);
            _sortGroupFields.Add(schedulableSortGroupField);
        }

        public void ClearSortGroupFields()
        {
            _sortGroupFields.Clear();
        }

        internal ScheduleDefinition Copy()
        {
            var copy = new ScheduleDefinition { CategoryId = CategoryId, IsKeySchedule = IsKeySchedule, IsItemized = IsItemized, _nextFieldId = _nextFieldId };
            copy.SchedulableFields.AddRange(SchedulableFields);
            copy._fields.AddRange(_fields);
            copy._filters.AddRange(_filters);
            copy._sortGroupFields.AddRange(_sortGroupFields);
            return copy;
        }
    }
}
