// Stand-in for the host's API, written from the add-in's calls.
namespace Autodesk.Revit.DB
{
    public class GeometryObject
    {
        /// <summary>A copy moved by the transform; the stand-in's geometry classes override it.</summary>
        internal virtual GeometryObject Transformed(Transform transform)
        {
            return this;
        }
    }
}
