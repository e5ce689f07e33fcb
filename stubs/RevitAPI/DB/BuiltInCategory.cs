// Stand-in for the host's API, written from the add-in's calls.
namespace Autodesk.Revit.DB
{
    /// <summary>
    /// Built-in categories the add-in names. Numbers: the ones the code compares raw category ids with
    /// (walls, windows, doors, floors, columns, structural columns; rooms, room tags, roofs and wall tags
    /// from the room-tag background list), the rest distinct negatives.
    /// </summary>
    public enum BuiltInCategory
    {
        INVALID = -1,
        OST_Walls = -2000011,
        OST_Windows = -2000014,
        OST_Doors = -2000023,
        OST_Floors = -2000032,
        OST_Roofs = -2000035,
        OST_Lines = -2000051,
        OST_Columns = -2000100,
        OST_GenericModel = -2000151,
        OST_Rooms = -2000160,
        OST_WallTags = -2000220,
        OST_KeynoteTags = -2000400,
        OST_DoorTags = -2000460,
        OST_RoomTags = -2000480,
        OST_StructuralFraming = -2001320,
        OST_StructuralColumns = -2001330,
        OST_SpecialityEquipment = -2001350,
        OST_GenericModelTags = -2005003,
        OST_StructuralFramingTags = -2005015,
    }
}
