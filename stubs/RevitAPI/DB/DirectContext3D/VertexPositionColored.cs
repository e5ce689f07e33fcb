// Stand-in for the host's API, written from the add-in's calls.
namespace Autodesk.Revit.DB.DirectContext3D
{
    public class VertexPositionColored
    {
        public VertexPositionColored(XYZ position, ColorWithTransparency color)
        {
            Position = position;
            Color = color;
        }

        internal XYZ Position { get; }

        internal ColorWithTransparency Color { get; }

        /// <summary>Three coordinates and a packed colour.</summary>
        public static int GetSizeInFloats() { return 4; }
    }
}
