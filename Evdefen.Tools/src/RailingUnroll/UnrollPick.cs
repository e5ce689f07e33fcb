using Autodesk.Revit.DB;

namespace Evdefen.Commands.RailingUnroll
{
    /// <summary>Пункт выпадающего списка: подпись и элемент модели.</summary>
    internal sealed class UnrollPick
    {
        /// <summary>
        /// Shown in the combo box through DisplayMemberPath.
        /// </summary>
        public string Name { get; set; }
        public ElementId Id { get; set; }
    }
}
