// Stand-in for the host's API, written from the add-in's calls.
namespace Autodesk.Revit.DB
{
    /// <summary>A text type; its size and colour are parameters (TEXT_SIZE, LINE_COLOR).</summary>
    public class TextNoteType : ElementType
    {
        /// <summary>A text type of 2.5 mm black text; used by tests.</summary>
        internal TextNoteType()
        {
            AddParameter("Размер текста", StorageType.Double, BuiltInParameter.TEXT_SIZE).Set(2.5 / 304.8);
            AddParameter("Цвет", StorageType.Integer, BuiltInParameter.LINE_COLOR).Set(0);
        }

        /// <summary>A copy of this type under a new name, with the same parameter values.</summary>
        public ElementType Duplicate(string name)
        {
            foreach (var element in Document.Elements)
                if (element is TextNoteType && element.Name == name)
                    throw new Autodesk.Revit.Exceptions.ArgumentException("Тип с таким именем уже есть.");
            var copy = new TextNoteType { Name = name, Category = Category };
            CopyParametersTo(copy);
            return Document.Add(copy);
        }
    }
}
