// Stand-in for the host's API, written from the add-in's calls.
namespace Autodesk.Revit.DB
{
    public class ProjectLocation : Element
    {
        /// <summary>The transform GetTotalTransform returns; a test or RevitHost sets it (the identity until then).</summary>
        internal Transform TotalTransform { get; set; } = Transform.Identity;

        public Transform GetTotalTransform() { return TotalTransform; }
    }
}
