// Stand-in for the host's API, written from the add-in's calls.
namespace Autodesk.Revit.DB
{
    /// <summary>A type; its instances name it through their type id (deleting a type deletes them).</summary>
    public class ElementType : Element
    {
        public virtual string FamilyName { get; internal set; } = string.Empty;
    }
}
