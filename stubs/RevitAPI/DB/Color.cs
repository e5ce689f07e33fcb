// Stand-in for the host's API, written from the add-in's calls.
namespace Autodesk.Revit.DB
{
    /// <summary>An RGB colour.</summary>
    public class Color
    {
        public Color(byte red, byte green, byte blue)
        {
            Red = red;
            Green = green;
            Blue = blue;
        }

        /// <summary>An unset colour (IsValid false), as Revit reports for "by category"; used by the stand-in.</summary>
        internal static Color Invalid { get { return new Color(0, 0, 0) { IsValid = false }; } }

        public byte Red { get; }

        public byte Green { get; }

        public byte Blue { get; }

        public bool IsValid { get; private set; } = true;
    }
}
