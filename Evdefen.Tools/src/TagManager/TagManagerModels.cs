/*
 * Small picker items, each wrapping an element id and a name. ToString returns the name so list
 * controls can show it directly.
 */
namespace Evdefen.Commands.TagManager
{
    using Autodesk.Revit.DB;

    internal sealed class ViewChoice
    {
        public ElementId Id { get; set; }
        public string Name { get; set; }
        public override string ToString() => Name;
    }

    internal sealed class TagTypeChoice
    {
        public ElementId Id { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// Gives -1 when Id is null, the same unset value that CategoryChoice.TagTypeId and
        /// TagTypeRule.TagTypeId start with.
        /// </summary>
        public int IntId => Id?.IntegerValue ?? -1;
        public override string ToString() => Name;
    }

    internal sealed class CategoryChoice
    {
        public bool IsEnabled { get; set; } = true;
        public ElementId Id { get; set; }
        public string Name { get; set; }
        public string TagTypeName { get; set; }
        public int TagTypeId { get; set; } = -1;
        public override string ToString() => Name;
    }
}
