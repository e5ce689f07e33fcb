// Stand-in for the host's API, written from the add-in's calls.
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// A reference to an element, or to a face or curve of its geometry. Its stable representation is
    /// "uniqueId" for an element, "uniqueId:solid/face:SURFACE"-like keys for geometry and
    /// "linkUniqueId:0:RVTLINK/key" through a link.
    /// </summary>
    public class Reference
    {
        private static readonly ConditionalWeakTable<Document, Dictionary<string, Reference>> Issued =
            new ConditionalWeakTable<Document, Dictionary<string, Reference>>();

        public Reference(Element element)
        {
            Element = element;
            ElementId = element.Id;
            Key = element.UniqueId ?? element.Id.IntegerValue.ToString();
        }

        private Reference()
        {
        }

        /// <summary>A reference to a face or curve of the element's geometry.</summary>
        internal static Reference ToGeometry(Element element, GeometryObject geometryObject, string key)
        {
            return new Reference(element) { GeometryObject = geometryObject, Key = key };
        }

        /// <summary>The element referred to (in the link's document for a link reference).</summary>
        internal Element Element { get; private set; }

        internal GeometryObject GeometryObject { get; private set; }

        internal string Key { get; private set; }

        public ElementId ElementId { get; private set; }

        /// <summary>The element inside the link for a link reference, else InvalidElementId.</summary>
        public ElementId LinkedElementId { get; private set; } = ElementId.InvalidElementId;

        /// <summary>The point where a pick or a ray met the reference (null otherwise).</summary>
        public XYZ GlobalPoint { get; internal set; }

        public Reference CreateLinkReference(RevitLinkInstance revitLinkInstance)
        {
            if (LinkedElementId != ElementId.InvalidElementId)
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("The reference is already a link reference.");
            return new Reference
            {
                Element = Element,
                GeometryObject = GeometryObject,
                Key = revitLinkInstance.UniqueId + ":0:RVTLINK/" + Key,
                ElementId = revitLinkInstance.Id,
                LinkedElementId = ElementId,
                GlobalPoint = GlobalPoint
            };
        }

        internal Reference At(XYZ globalPoint)
        {
            return new Reference
            {
                Element = Element,
                GeometryObject = GeometryObject,
                Key = Key,
                ElementId = ElementId,
                LinkedElementId = LinkedElementId,
                GlobalPoint = globalPoint
            };
        }

        public string ConvertToStableRepresentation(Document document)
        {
            lock (Issued)
            {
                Issued.GetOrCreateValue(document)[Key] = this;
            }
            return Key;
        }

        public static Reference ParseFromStableRepresentation(Document document, string representation)
        {
            Dictionary<string, Reference> issued;
            lock (Issued)
            {
                Reference known;
                if (Issued.TryGetValue(document, out issued) && issued.TryGetValue(representation, out known)) return known;
            }
            var uniqueId = representation.Split(':')[0];
            var element = document.GetElement(uniqueId);
            if (element == null) throw new Autodesk.Revit.Exceptions.ArgumentException("The stable representation does not name an element of the document.");
            if (representation == uniqueId) return new Reference(element);
            const string link = ":0:RVTLINK/";
            var linked = element.GeometryLinkDocument;
            if (linked != null && representation.StartsWith(uniqueId + link))
                return ParseFromStableRepresentation(linked, representation.Substring(uniqueId.Length + link.Length))
                    .CreateLinkReference((RevitLinkInstance)element);
            var found = element.FindReference(representation);
            if (found == null) throw new Autodesk.Revit.Exceptions.ArgumentException("The stable representation does not name geometry of the element.");
            return found;
        }
    }
}
