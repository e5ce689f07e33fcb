// Stand-in for the host's API, written from the add-in's calls.
namespace Autodesk.Revit.DB
{
    /// <summary>A family-editor form (extrusion, blend, sweep...); a void when IsSolid is false.</summary>
    public class GenericForm : Element
    {
        public bool IsSolid { get; internal set; } = true;
    }
}
