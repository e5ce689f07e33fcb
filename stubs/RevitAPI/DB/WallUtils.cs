// Stand-in for the host's API, written from the add-in's calls.
namespace Autodesk.Revit.DB
{
    public static class WallUtils
    {
        /// <summary>Allows joins at the wall's end 0 or 1; the stand-in records it on the wall.</summary>
        public static void AllowWallJoinAtEnd(Wall wall, int end)
        {
            if (end != 0 && end != 1) throw new Autodesk.Revit.Exceptions.ArgumentException("The end must be 0 or 1.");
            wall.JoinAllowed[end] = true;
        }
    }
}
