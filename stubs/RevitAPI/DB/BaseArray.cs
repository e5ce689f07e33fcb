// Stand-in for the host's API, written from the add-in's calls.
namespace Autodesk.Revit.DB
{
    /// <summary>An array of family-editor elements; its count may be labelled by a family parameter.</summary>
    public class BaseArray : Element
    {
        public FamilyParameter Label { get; internal set; }
    }
}
