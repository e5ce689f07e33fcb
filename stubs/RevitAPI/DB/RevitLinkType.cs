// Stand-in for the host's API, written from the add-in's calls.
using System;
using System.IO;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class RevitLinkType : ElementType
    {
        /// <summary>The linked model (null when unloaded) and the path it was loaded from.</summary>
        internal Document LinkDocument;

        internal ModelPath PathName;

        public ExternalFileReference GetExternalFileReference() { return PathName == null ? null : new ExternalFileReference(PathName); }

        public static bool IsLoaded(Document document, ElementId typeId)
        {
            return (document.GetElement(typeId) as RevitLinkType)?.LinkDocument != null;
        }

        /// <summary>
        /// Adds a link type for the model at the path, on the active workset. The linked model is the application's
        /// open document with that path (a test opens it first), else an empty one named by the file; a local file
        /// must exist.
        /// </summary>
        public static LinkLoadResult Create(Document document, ModelPath path, RevitLinkOptions options)
        {
            var text = ModelPathUtils.ConvertModelPathToUserVisiblePath(path);
            var linked = document.Application.Documents.Cast<Document>()
                .FirstOrDefault(d => d != document && string.Equals(d.PathName, text, StringComparison.OrdinalIgnoreCase));
            if (linked == null)
            {
                if (!text.StartsWith("RSN://", StringComparison.OrdinalIgnoreCase) && !File.Exists(text))
                    throw new Autodesk.Revit.Exceptions.ArgumentException("The file " + text + " does not exist.");
                linked = new Document { PathName = text, Title = Path.GetFileNameWithoutExtension(text.Replace('/', '\\').Split('\\').Last()) };
            }
            linked.IsLinked = true;
            var type = document.Add(new RevitLinkType { Name = text.Replace('/', '\\').Split('\\').Last(), LinkDocument = linked, PathName = path });
            type.OnActiveWorkset();
            return new LinkLoadResult(type.Id);
        }
    }
}
