// Stand-in for the host's API, written from the add-in's calls.
namespace Autodesk.Revit.DB
{
    public class StructuralAsset
    {
        internal StructuralAsset(StructuralAssetClass assetClass) { StructuralAssetClass = assetClass; }

        public StructuralAssetClass StructuralAssetClass { get; }
    }
}
