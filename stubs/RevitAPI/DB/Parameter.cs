// Stand-in for the host's API, written from the add-in's calls.
using System;

namespace Autodesk.Revit.DB
{
    /// <summary>A parameter value of an element: a storage type and a value.</summary>
    public class Parameter
    {
        internal Parameter(Element element, Definition definition, StorageType storageType, BuiltInParameter builtIn)
        {
            Element = element;
            Definition = definition;
            StorageType = storageType;
            BuiltIn = builtIn;
        }

        internal BuiltInParameter BuiltIn { get; }

        /// <summary>The raw value (double, int, string or ElementId); transactions snapshot it for rollback.</summary>
        internal object Value { get; set; }

        public Element Element { get; }

        public Definition Definition { get; }

        public StorageType StorageType { get; }

        /// <summary>Built-in parameters carry the enum's number; project and shared ones their definition's id.</summary>
        public ElementId Id
        {
            get
            {
                if (BuiltIn != BuiltInParameter.INVALID) return new ElementId(BuiltIn);
                var definition = Definition as InternalDefinition;
                return definition != null ? definition.Id : ElementId.InvalidElementId;
            }
        }

        public bool IsShared { get { return GUID != Guid.Empty; } }

        public Guid GUID
        {
            get
            {
                var external = Definition as ExternalDefinition;
                if (external != null) return external.GUID;
                var definition = Definition as InternalDefinition;
                return definition != null ? definition.Guid : Guid.Empty;
            }
        }

        public bool IsReadOnly { get; internal set; }

        public bool HasValue { get { return Value != null; } }

        public double AsDouble() { return Value is double d ? d : Value is int i ? i : 0; }

        public int AsInteger() { return Value is int i ? i : 0; }

        public string AsString() { return StorageType == StorageType.String ? Value as string : null; }

        public ElementId AsElementId() { return Value as ElementId ?? ElementId.InvalidElementId; }

        public string AsValueString()
        {
            switch (StorageType)
            {
                // A double is written here as its raw number with at most three decimals in the
                // invariant culture, whereas Revit's AsValueString formats it in the document's
                // display units.
                case StorageType.Double: return HasValue ? AsDouble().ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) : null;
                case StorageType.Integer: return HasValue ? AsInteger().ToString() : null;
                case StorageType.ElementId:
                    var element = Element?.Document?.GetElement(AsElementId());
                    return element != null ? element.Name : null;
                default: return AsString();
            }
        }

        public bool Set(double value) { return Store(StorageType.Double, value); }

        public bool Set(int value) { return Store(StorageType.Integer, value); }

        public bool Set(string value) { return Store(StorageType.String, value); }

        public bool Set(ElementId value) { return Store(StorageType.ElementId, value); }

        private bool Store(StorageType type, object value)
        {
            if (IsReadOnly) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The parameter is read-only.");
            // A value of another storage type is not set: Set answers false (an int for a length, say).
            if (type != StorageType) return false;
            Value = value;
            if (BuiltIn == BuiltInParameter.ELEM_PARTITION_PARAM) Element.WorksetId = new WorksetId((int)value);
            return true;
        }
    }
}
