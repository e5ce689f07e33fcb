// Stand-in for the host's API, written from the add-in's calls.
namespace Autodesk.Revit.DB
{
    public class Options
    {
        /// <summary>Whether faces, edges and curves of the returned geometry carry references.</summary>
        public bool ComputeReferences { get; set; }

        public bool IncludeNonVisibleObjects { get; set; }

        public ViewDetailLevel DetailLevel { get; set; }

        public View View { get; set; }
    }
}
