// Stand-in for the host's API, written from the add-in's calls.
namespace Autodesk.Revit.DB
{
    public partial class Document
    {
        /// <summary>The view open in the host; RevitHost and tests set it, UIDocument.ActiveView writes it.</summary>
        public View ActiveView { get; internal set; }
    }
}
