// Stand-in for the host's API, written from the add-in's calls.
namespace Autodesk.Revit.DB
{
    /// <summary>
    /// A wall. It keeps plain data: its location line (Line), width and orientation (the exterior side's normal);
    /// its type is the element type (TypeId).
    /// </summary>
    public class Wall : HostObject
    {
        /// <summary>The wall's location line, from which the geometry family builds its LocationCurve and box.</summary>
        internal Curve LocationLine;

        /// <summary>Elevation of the wall's bottom and its height, in feet (for its box).</summary>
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
