// Stand-in for the host's API, written from the add-in's calls.
namespace Autodesk.Revit.DB
{
    public partial class Element
    {
        /// <summary>A copy of this view-specific element for a view duplicated with detailing (null: not copied).</summary>
        internal virtual Element CopyToView(View view)
        {
            return null;
        }

        /// <summary>Gives another element this element's own parameters and their values (duplicated views and types).</summary>
        internal void CopyParametersTo(Element target)
        {
            foreach (var parameter in ParameterList)
            {
                var copy = target.AddParameter(parameter.Definition.Name, parameter.StorageType, parameter.BuiltIn);
                if (parameter.HasValue)
                {
                    switch (parameter.StorageType)
                    {
                        case StorageType.Double: copy.Set(parameter.AsDouble()); break;
                        case StorageType.Integer: copy.Set(parameter.AsInteger()); break;
                        case StorageType.String: copy.Set(parameter.AsString()); break;
                        case StorageType.ElementId: copy.Set(parameter.AsElementId()); break;
                    }
                }
                copy.IsReadOnly = parameter.IsReadOnly;
            }
        }
    }
}
