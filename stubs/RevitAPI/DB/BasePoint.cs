// Stand-in for the host's API, written from the add-in's calls.
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class BasePoint : Element
    {
        /// <summary>Where the point stands in the project's internal coordinates; tests set it.</summary>
        public XYZ Position { get; internal set; } = XYZ.Zero;

        /// <summary>The document's project base point (added on first use unless a test added one).</summary>
        public static BasePoint GetProjectBasePoint(Document document)
        {
            return document.Elements.OfType<BasePoint>().FirstOrDefault() ?? document.Add(new BasePoint());
        }
    }
}
