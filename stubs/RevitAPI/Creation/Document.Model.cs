// Stand-in for the host's API, written from the add-in's calls.
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;

namespace Autodesk.Revit.Creation
{
    /// <summary>The model half of the creation methods.</summary>
    public partial class Document
    {
        /// <summary>
        /// Places an active symbol at the point in the host; the instance takes the symbol's category and name, faces
        /// the host wall's orientation (else +Y) and has its hand to the right of the facing.
        /// </summary>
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
                LevelId = level == null ? ElementId.InvalidElementId : level.Id,
                Location = new LocationPoint(location),
                FacingOrientation = (host as Wall)?.Orientation ?? XYZ.BasisY,
            };
            instance.HandOrientation = instance.FacingOrientation.CrossProduct(XYZ.BasisZ);
            return Owner.Add(instance);
        }
    }
}
