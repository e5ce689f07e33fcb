// Stand-in for the host's API, written from the add-in's calls.
namespace Autodesk.Revit.DB
{
    /// <summary>An asset element; the stand-in keeps a structural asset.</summary>
    public class PropertySetElement : Element
    {
        internal StructuralAsset Asset;

        public StructuralAsset GetStructuralAsset() { return Asset; }
    }
}
