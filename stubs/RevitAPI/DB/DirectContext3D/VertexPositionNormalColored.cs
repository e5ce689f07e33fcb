// Stand-in for the host's API, written from the add-in's calls.
namespace Autodesk.Revit.DB.DirectContext3D
{
    public class VertexPositionNormalColored
    {
        public VertexPositionNormalColored(XYZ position, XYZ normal, ColorWithTransparency color)
        {
            Position = position;
            Normal = normal;
            Color = color;
        }

        internal XYZ Position { get; }

        internal XYZ Normal { get; }

        internal ColorWithTransparency Color { get; }

        /// <summary>Three coordinates, three normal components and a packed colour.</summary>
        public static int GetSizeInFloats() { return 7; }
    }
}
