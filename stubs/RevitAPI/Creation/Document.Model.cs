// Stand-in for the host's API, written from the add-in's calls.
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;

namespace Autodesk.Revit.Creation
{
    /// <summary>The model half of the creation methods.</summary>
    public partial class Document
    {
        /// <summary>Places an active symbol at the point in the host; the instance takes the symbol's category and name.</summary>
        public FamilyInstance NewFamilyInstance(XYZ location, FamilySymbol symbol, Element host, Level level, StructuralType structuralType)
        {
            if (symbol == null || !symbol.IsActive)
                throw new Autodesk.Revit.Exceptions.ArgumentException("The symbol is not active.");
            var instance = new FamilyInstance
            {
                Category = symbol.Category,
                Name = symbol.Name,
                TypeId = symbol.Id,
                HostId = host == null ? ElementId.InvalidElementId : host.Id,
            };
            // Pending the kernel and geometry families: LevelId = level?.Id, Location = new LocationPoint(location),
            // FacingOrientation = (host as Wall)?.Orientation ?? XYZ.BasisY, HandOrientation = facing x BasisZ.
            return Owner.Add(instance);
        }
    }
}
