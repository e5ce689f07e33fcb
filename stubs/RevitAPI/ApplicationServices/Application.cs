// Stand-in for the host's API, written from the add-in's calls.
using System;
using System.Collections.Generic;
using System.IO;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;

namespace Autodesk.Revit.ApplicationServices
{
    /// <summary>The host application: its open documents, the user, the shared parameter file and document events.</summary>
    public class Application
    {
        private readonly List<Document> _documents = new List<Document>();
        private Autodesk.Revit.Creation.Application _create;

        internal Application() { }

        /// <summary>Makes the document one of this application's open documents.</summary>
        internal Document AddDocument(Document document)
        {
            document.Application = this;
            if (!_documents.Contains(document)) _documents.Add(document);
            return document;
        }

        internal void RemoveDocument(Document document)
        {
            if (_documents.Remove(document)) DocumentClosed?.Invoke(this, new DocumentClosedEventArgs());
        }

        public DocumentSet Documents { get { return new DocumentSet(_documents); } }

        public string Username { get; internal set; } = Environment.UserName;

        public string VersionNumber { get; internal set; } = "2024";

        public string SharedParametersFilename { get; set; } = string.Empty;

        /// <summary>The shared parameter file named by SharedParametersFilename; null when there is none.</summary>
        public DefinitionFile OpenSharedParameterFile()
        {
            if (string.IsNullOrEmpty(SharedParametersFilename) || !File.Exists(SharedParametersFilename)) return null;
            return new DefinitionFile(SharedParametersFilename);
        }

        public Autodesk.Revit.Creation.Application Create { get { return _create ?? (_create = new Autodesk.Revit.Creation.Application()); } }

        /// <summary>Curves shorter than this (1/32 inch, in feet) are too short to make.</summary>
        public double ShortCurveTolerance { get { return 1.0 / 384.0; } }

        public event EventHandler<DocumentChangedEventArgs> DocumentChanged;

        public event EventHandler<DocumentClosedEventArgs> DocumentClosed;

        internal void RaiseDocumentChanged(DocumentChangedEventArgs args) { DocumentChanged?.Invoke(this, args); }
    }
}
