// Stand-in for the host's API, written from the add-in's calls.
namespace Autodesk.Revit.DB
{
    /// <summary>A drafting view: it shows only the elements drawn in it.</summary>
    public class ViewDrafting : View
    {
        internal ViewDrafting()
        {
            ViewType = ViewType.DraftingView;
        }

        public static ViewDrafting Create(Document document, ElementId viewFamilyTypeId)
        {
            return Place(document, new ViewDrafting(), viewFamilyTypeId, "Чертёжный вид");
        }

        internal override bool ShowsModel { get { return false; } }
    }
}
