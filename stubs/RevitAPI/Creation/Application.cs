// Stand-in for the host's API, written from the add-in's calls.
using Autodesk.Revit.DB;

namespace Autodesk.Revit.Creation
{
    /// <summary>Creation methods of the application (Application.Create).</summary>
    public class Application
    {
        internal Application() { }

        public CategorySet NewCategorySet() { return new CategorySet(); }

        public InstanceBinding NewInstanceBinding(CategorySet categories) { return new InstanceBinding(categories); }
    }
}
