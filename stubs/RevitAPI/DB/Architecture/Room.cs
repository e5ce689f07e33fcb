// Stand-in for the host's API, written from the add-in's calls.
namespace Autodesk.Revit.DB.Architecture
{
    public class Room : SpatialElement
    {
        public bool IsPointInRoom(XYZ point) { return Contains(point); }
    }
}
