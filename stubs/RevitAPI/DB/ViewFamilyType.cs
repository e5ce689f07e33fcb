// Stand-in for the host's API, written from the add-in's calls.
namespace Autodesk.Revit.DB
{
    /// <summary>A view type: the family of views it makes.</summary>
    public class ViewFamilyType : ElementType
    {
        /// <summary>A view type of a family; used by tests.</summary>
        internal ViewFamilyType(ViewFamily viewFamily, string name)
        {
            ViewFamily = viewFamily;
            Name = name;
        }

        public ViewFamily ViewFamily { get; }
    }
}
