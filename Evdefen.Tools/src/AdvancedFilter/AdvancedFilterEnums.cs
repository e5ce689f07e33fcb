using System.Windows;
using System.Windows.Interop;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace Evdefen.Commands.AdvancedFilter
{
    /// <summary>
    /// Operations one filter request can ask for; members have no explicit values, so order sets
    /// their numbers.
    /// </summary>
    internal enum FilterOperation
    {
        Categories,
        Parameters,
        Values,
        Search,
        Capture,
        Select,
        RevitSet,
        RemoveGrouped,
        Collect
    }

    /// <summary>
    /// Range an element search covers, from narrowest to widest.
    /// </summary>
    internal enum Scope
    {
        Selection,
        View,
        Document
    }
}
