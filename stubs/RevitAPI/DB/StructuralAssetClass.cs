// Stand-in for the host's API, written from the add-in's calls.
namespace Autodesk.Revit.DB
{
    /// <summary>Classes of structural assets the code tells apart; other classes have the number 0.</summary>
    public enum StructuralAssetClass
    {
        Concrete = 1,
    }
}
