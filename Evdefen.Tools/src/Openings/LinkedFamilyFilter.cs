/*
 * Selection filter for picking inside Revit links: any link instance passes as an element, and a
 * reference passes only when it points at an element inside the linked model.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI.Selection;
using System.Collections.Generic;
namespace Evdefen.Commands.Openings;

internal sealed class LinkedFamilyFilter : ISelectionFilter
{
    private readonly IList<OpeningFamilyRule> _rules;
    public LinkedFamilyFilter(IList<OpeningFamilyRule> rules) => _rules = rules;

    public bool AllowElement(Element e) => e is RevitLinkInstance;
    public bool AllowReference(Reference reference, XYZ position) =>
        reference.LinkedElementId != ElementId.InvalidElementId;
}
