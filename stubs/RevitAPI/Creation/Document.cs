// Stand-in for the host's API, written from the add-in's calls.
namespace Autodesk.Revit.Creation
{
    /// <summary>The creation methods of a document (Document.Create); each adds what it creates to the document.</summary>
    public partial class Document
    {
        internal Document(Autodesk.Revit.DB.Document document) { Owner = document; }

        internal Autodesk.Revit.DB.Document Owner { get; }
    }
}
