// Stand-in for the host's API, written from the add-in's calls.
namespace Autodesk.Revit.DB
{
    /// <summary>An RGB colour with transparency (0 opaque, 255 clear) for DirectContext3D vertices.</summary>
    public class ColorWithTransparency
    {
        public ColorWithTransparency(uint red, uint green, uint blue, uint transparency)
        {
            Red = red;
            Green = green;
            Blue = blue;
            Transparency = transparency;
        }

        internal uint Red { get; }

        internal uint Green { get; }

        internal uint Blue { get; }

        internal uint Transparency { get; }
    }
}
