// Stand-in for the host's API, written from the add-in's calls.
namespace Autodesk.Revit.DB
{
    /// <summary>An instance of a linked model: it keeps the linked document (null when unloaded) and its placement.</summary>
    public class RevitLinkInstance : Element
    {
        internal Document LinkDocument;

        internal Transform TotalTransform;

        public Document GetLinkDocument() { return LinkDocument; }

        /// <summary>A copy of the link's placement (identity when none was given).</summary>
        public Transform GetTotalTransform() { return (TotalTransform ?? Transform.Identity).Multiply(Transform.Identity); }

        internal override Document GeometryLinkDocument { get { return LinkDocument; } }

        internal override Transform GeometryLinkTransform { get { return GetTotalTransform(); } }

        /// <summary>
        /// Places an instance of the link type on the active workset: origin to origin, or where the two models' shared
        /// coordinates (their project locations) put it.
        /// </summary>
        public static RevitLinkInstance Create(Document document, ElementId typeId, ImportPlacement placement)
        {
            var type = (RevitLinkType)document.GetElement(typeId);
            var instance = new RevitLinkInstance { Name = type.Name, TypeId = typeId, LinkDocument = type.LinkDocument };
            if (placement == ImportPlacement.Shared && type.LinkDocument != null)
                instance.TotalTransform = Shared(document).Inverse.Multiply(Shared(type.LinkDocument));
            document.Add(instance).OnActiveWorkset();
            return instance;
        }

        private static Transform Shared(Document document)
        {
            return document.ActiveProjectLocation.GetTotalTransform() ?? Transform.Identity;
        }
    }
}
