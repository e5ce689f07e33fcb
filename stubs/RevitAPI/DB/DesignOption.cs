// Stand-in for the host's API, written from the add-in's calls.
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class DesignOption : Element
    {
        public bool IsPrimary { get; internal set; }

        /// <summary>Whether this is the document's active design option (GetActiveDesignOptionId answers from it).</summary>
        internal bool IsActive { get; set; }

        public static ElementId GetActiveDesignOptionId(Document document)
        {
            var active = document.Elements.OfType<DesignOption>().FirstOrDefault(o => o.IsActive);
            return active != null ? active.Id : ElementId.InvalidElementId;
        }
    }
}
