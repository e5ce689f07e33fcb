/*
 * Names the five scopes a tagging run can target.
 */
namespace Evdefen.TagManager.Core.Revit
{
    public enum TagRunScope
    {
        ActiveView,
        SelectedElements,
        SheetViews,
        Rooms,
        Spaces
    }
}
