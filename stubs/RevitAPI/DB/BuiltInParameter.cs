// Stand-in for the host's API, written from the add-in's calls.
namespace Autodesk.Revit.DB
{
    /// <summary>
    /// Built-in parameters the add-in names. Numbers the code implies: door and window width share -1001301,
    /// the dimension type's text size is -1006301, the mark and description belong to the identity set the
    /// railing parameters copy, the wall base constraint and the level parameters come from the level list of
    /// the monolith check; the rest are distinct negatives.
    /// </summary>
    public enum BuiltInParameter
    {
        INVALID = -1,
        ALL_MODEL_MARK = -1001203,
        ALL_MODEL_DESCRIPTION = -1010103,
        DOOR_WIDTH = -1001301,
        WINDOW_WIDTH = -1001301,
        DOOR_HEIGHT = -1001300,
        WINDOW_HEIGHT = -1001300,
        GENERIC_WIDTH = -1001310,
        GENERIC_HEIGHT = -1001311,
        WALL_BASE_CONSTRAINT = -1001107,
        WALL_BASE_OFFSET = -1001108,
        SCHEDULE_LEVEL_PARAM = -1001350,
        FAMILY_LEVEL_PARAM = -1001352,
        ROOM_LEVEL_ID = -1001383,
        ELEM_PARTITION_PARAM = -1002067,
        LINE_COLOR = -1006002,
        TEXT_SIZE = -1006301,
        VIEWER_BOUND_FAR_CLIPPING = -1007310,
        VIEWER_BOUND_OFFSET_FAR = -1007311,
        VIEWER_OPTION_VISIBILITY = -1007320,
        VIEW_PHASE = -1012001,
        VIEW_PHASE_FILTER = -1012002,
        PHASE_CREATED = -1012101,
        PHASE_DEMOLISHED = -1012102,
        VIS_GRAPHICS_MODEL = -1013001,
        VIS_GRAPHICS_ANNOTATION = -1013002,
        VIS_GRAPHICS_FILTERS = -1013003,
    }
}
