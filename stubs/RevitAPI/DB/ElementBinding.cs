// Stand-in for the host's API, written from the add-in's calls.
namespace Autodesk.Revit.DB
{
    /// <summary>A binding of a parameter to a set of categories.</summary>
    public abstract class ElementBinding
    {
        internal ElementBinding(CategorySet categories) { Categories = categories ?? new CategorySet(); }

        public CategorySet Categories { get; }
    }

    /// <summary>Gives the parameter to the instances (not the types) of its categories.</summary>
    public class InstanceBinding : ElementBinding
    {
        internal InstanceBinding(CategorySet categories) : base(categories) { }
    }
}
