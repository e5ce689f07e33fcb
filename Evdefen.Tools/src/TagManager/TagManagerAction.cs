using System.Windows;
using System.Windows.Interop;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;

namespace Evdefen.Commands.TagManager
{
    /// <summary>
    /// Tagging or tag-check task; the Tag members differ only in which views or elements they
    /// cover.
    /// </summary>
    internal enum TagManagerAction
    {
        TagActiveView,
        FullAuto,
        TagSelection,
        TagActiveSheet,
        TagSelectedViews,
        TagByRooms,
        TagBySpaces,
        CheckVisibleTags,
        CheckSelectedTags,
        FindEmptyTags,
        FindUntaggedElements,
        DeleteEmptyTags,
        RefreshViews,
        ResolveSelectedTags,
        RefreshCatalog
    }
}
