// Stand-in for the host's API, written from the add-in's calls.
namespace Autodesk.Revit.DB
{
    public class Level : Element
    {
        /// <summary>The elevation from the internal origin, when a test gives one other than Elevation (which is from the level type's elevation base).</summary>
        internal double? ProjectElevationValue;

        public double Elevation { get; internal set; }

        public double ProjectElevation { get { return ProjectElevationValue ?? Elevation; } }
    }
}
