// Stand-in for the host's API, written from the add-in's calls.
namespace Autodesk.Revit.DB
{
    /// <summary>A text type; its size and colour are parameters (TEXT_SIZE, LINE_COLOR).</summary>
    public class TextNoteType : ElementType
    {
        /// <summary>A copy of this type under a new name, with the same parameter values.</summary>
        public ElementType Duplicate(string name)
        {
            var copy = new TextNoteType { Name = name, Category = Category };
            foreach (var parameter in ParameterList)
            {
                var target = copy.AddParameter(parameter.Definition.Name, parameter.StorageType, parameter.BuiltIn);
                if (!parameter.HasValue) continue;
                switch (parameter.StorageType)
                {
                    case StorageType.Double: target.Set(parameter.AsDouble()); break;
                    case StorageType.Integer: target.Set(parameter.AsInteger()); break;
                    case StorageType.String: target.Set(parameter.AsString()); break;
                    case StorageType.ElementId: target.Set(parameter.AsElementId()); break;
                }
            }
            return Document.Add(copy);
        }
    }
}
