// Stand-in for the host's API, written from the add-in's calls.
namespace Autodesk.Revit.DB
{
    public class Level : Element
    {
        /// <summary>The elevation from the project base point, when a test gives one other than Elevation.</summary>
        internal double? ProjectElevationValue;

        public double Elevation { get; internal set; }

        public double ProjectElevation { get { return ProjectElevationValue ?? Elevation; } }
    }
}
