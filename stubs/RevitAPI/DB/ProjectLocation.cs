// Stand-in for the host's API, written from the add-in's calls.
namespace Autodesk.Revit.DB
{
    public class ProjectLocation : Element
    {
        /// <summary>The transform GetTotalTransform returns; a test or RevitHost sets it (null until then).</summary>
        internal Transform TotalTransform { get; set; }

        public Transform GetTotalTransform() { return TotalTransform; }
    }
}
