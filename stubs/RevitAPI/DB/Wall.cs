// Stand-in for the host's API, written from the add-in's calls.
namespace Autodesk.Revit.DB
{
    /// <summary>
    /// A wall: its location line is its LocationCurve; it keeps its width, orientation (the exterior side's normal),
    /// bottom and height; its type is the element type (TypeId).
    /// </summary>
    public class Wall : HostObject
    {
        /// <summary>Elevation of the wall's bottom and its height, in feet (its box around the location line).</summary>
        internal double BaseElevation;
        internal double Height;

        /// <summary>Whether joins are allowed at end 0 and end 1.</summary>
        internal readonly bool[] JoinAllowed = { true, true };

        public double Width { get; internal set; }

        public XYZ Orientation { get; internal set; }

        public bool IsStackedWallMember { get; internal set; }

        public CurtainGrid CurtainGrid { get; internal set; }

        public WallType WallType { get { return Document?.GetElement(TypeId) as WallType; } }
    }
}
