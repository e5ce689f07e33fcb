// Stand-in for the host's API, written from the add-in's calls.
namespace Autodesk.Revit.DB
{
    public partial class Element
    {
        /// <summary>A copy of this view-specific element for a view duplicated with detailing (null: not copied).</summary>
        internal virtual Element CopyToView(View view)
        {
            return null;
        }
    }
}
