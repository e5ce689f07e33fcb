// Stand-in for the host's API, written from the add-in's calls.
using System;

namespace Autodesk.Revit.DB
{
    /// <summary>A parameter value of an element: a storage type and a value.</summary>
    public class Parameter
    {
        private object _value;

        internal Parameter(Element element, Definition definition, StorageType storageType, BuiltInParameter builtIn)
        {
            Element = element;
            Definition = definition;
            StorageType = storageType;
            BuiltIn = builtIn;
        }

        internal BuiltInParameter BuiltIn { get; }

        public Element Element { get; }

        public Definition Definition { get; }

        public StorageType StorageType { get; }

        public bool IsReadOnly { get; internal set; }

        public bool HasValue { get { return _value != null; } }

        public double AsDouble() { return _value is double d ? d : _value is int i ? i : 0; }

        public int AsInteger() { return _value is int i ? i : 0; }

        public string AsString() { return StorageType == StorageType.String ? _value as string : null; }

        public ElementId AsElementId() { return _value as ElementId ?? ElementId.InvalidElementId; }

        public string AsValueString()
        {
            switch (StorageType)
            {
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
            if (type != StorageType) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The parameter's storage type is " + StorageType + ".");
            _value = value;
            return true;
        }
    }
}
