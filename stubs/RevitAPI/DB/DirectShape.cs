// Stand-in for the host's API, written from the add-in's calls.
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    /// <summary>An element made of given geometry; it keeps the shape it was given.</summary>
    public class DirectShape : Element
    {
        internal readonly List<GeometryObject> Shape = new List<GeometryObject>();

        public string ApplicationId { get; set; }

        public string ApplicationDataId { get; set; }

        public static DirectShape CreateElement(Document document, ElementId categoryId)
        {
            var shape = new DirectShape { Category = Category.Of((BuiltInCategory)categoryId.IntegerValue) };
            return document.Add(shape);
        }

        public void SetShape(IList<GeometryObject> shape)
        {
            Shape.Clear();
            Shape.AddRange(shape);
        }
    }
}
