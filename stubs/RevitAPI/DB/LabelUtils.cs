// Stand-in for the host's API, written from the add-in's calls.
namespace Autodesk.Revit.DB
{
    /// <summary>User-visible names of specs and parameter groups (Russian, as the host shows them to the add-in's users).</summary>
    public static class LabelUtils
    {
        public static string GetLabelForSpec(ForgeTypeId specTypeId)
        {
            if (SpecTypeId.String.Text.Equals(specTypeId)) return "Текст";
            if (SpecTypeId.Reference.Material.Equals(specTypeId)) return "Материал";
            throw new Autodesk.Revit.Exceptions.ArgumentException("Not a spec: " + specTypeId);
        }

        public static string GetLabelFor(BuiltInParameterGroup parameterGroup)
        {
            if (parameterGroup == BuiltInParameterGroup.PG_DATA) return "Данные";
            throw new Autodesk.Revit.Exceptions.ArgumentException("No label for " + parameterGroup);
        }
    }
}
