// Stand-in for the host's API, written from the add-in's calls.
using System.IO;
using System.Linq;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Mechanical;

namespace Autodesk.Revit.DB
{
    /// <summary>Document members about families, rooms and spaces.</summary>
    public partial class Document
    {
        private FamilyManager _familyManager;

        /// <summary>The parameters of a family document; a project has none.</summary>
        public FamilyManager FamilyManager
        {
            get { return IsFamilyDocument ? _familyManager ?? (_familyManager = new FamilyManager()) : null; }
        }

        /// <summary>Opens the family for editing: its family document (a new empty one on the first edit).</summary>
        public Document EditFamily(Family loadedFamily)
        {
            if (loadedFamily == null || loadedFamily.Document != this)
                throw new Autodesk.Revit.Exceptions.ArgumentException("The family is not in this document.");
            if (loadedFamily.IsInPlace || !loadedFamily.IsEditable)
                throw new Autodesk.Revit.Exceptions.ArgumentException("The family cannot be edited.");
            if (loadedFamily.FamilyDocument == null)
                loadedFamily.FamilyDocument = new Document { IsFamilyDocument = true, Title = loadedFamily.Name };
            return Application.AddDocument(loadedFamily.FamilyDocument);
        }

        public bool LoadFamily(string filename, out Family family)
        {
            return LoadFamily(filename, null, out family);
        }

        /// <summary>
        /// Loads the family file as a family named after the file, with one type of the same name. A family of that
        /// name already in the document is reloaded only when the options accept it.
        /// </summary>
        public bool LoadFamily(string filename, IFamilyLoadOptions familyLoadOptions, out Family family)
        {
            family = null;
            if (string.IsNullOrEmpty(filename) || !File.Exists(filename)) return false;
            var name = Path.GetFileNameWithoutExtension(filename);
            var existing = Elements.OfType<Family>().FirstOrDefault(f => f.Name == name);
            if (existing != null)
            {
                var symbols = existing.GetFamilySymbolIds();
                bool inUse = Elements.OfType<FamilyInstance>().Any(i => symbols.Contains(i.GetTypeId()));
                bool overwrite;
                if (familyLoadOptions == null || !familyLoadOptions.OnFamilyFound(inUse, out overwrite)) return false;
                family = existing;
                return true;
            }
            family = Add(new Family { Name = name });
            Add(new FamilySymbol { Name = name, FamilyId = family.Id });
            return true;
        }

        public Room GetRoomAtPoint(XYZ point)
        {
            return Elements.OfType<Room>().FirstOrDefault(r => r.IsPointInRoom(point));
        }

        public Space GetSpaceAtPoint(XYZ point)
        {
            return Elements.OfType<Space>().FirstOrDefault(s => s.Contains(point));
        }
    }
}
