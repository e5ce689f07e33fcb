// Stand-in for the host's API, written from the add-in's calls.
namespace Autodesk.Revit.DB
{
    public class Location
    {
        /// <summary>The element this location belongs to.</summary>
        internal Element Owner { get; set; }
    }
}
