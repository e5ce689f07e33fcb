/*
 * Selection filter that lets the user pick only family instances matching one of the given family
 * rules.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI.Selection;
using System.Collections.Generic;
using System.Linq;
namespace Evdefen.Commands.Openings;

internal sealed class LocalFamilyFilter : ISelectionFilter
{
    private readonly IList<OpeningFamilyRule> _rules;
    public LocalFamilyFilter(IList<OpeningFamilyRule> rules) => _rules = rules;

    public bool AllowElement(Element e) => Match(e as FamilyInstance, _rules);
    public bool AllowReference(Reference reference, XYZ position) => true;

    /// <summary>
    /// Match is static and internal, so the same test can run outside the filter. A rule matches
    /// when its family equals the symbol's family name, ignoring case, and its type is either blank
    /// (meaning any type) or equals the symbol's name. A non-family element or an empty rule list
    /// gives false.
    /// </summary>
    internal static bool Match(FamilyInstance e, IList<OpeningFamilyRule> rules) =>
        e is not null && rules.Any(x =>
            string.Equals(x.Family, e.Symbol?.FamilyName, System.StringComparison.OrdinalIgnoreCase) &&
            (string.IsNullOrWhiteSpace(x.Type) || string.Equals(x.Type, e.Symbol?.Name, System.StringComparison.OrdinalIgnoreCase)));
}
