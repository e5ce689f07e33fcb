// Stand-in for the host's API, written from the add-in's calls.
namespace Autodesk.Revit.DB
{
    public partial class Element
    {
        /// <summary>Puts a new element on the document's active workset, with the workset parameter (its number) that moves it.</summary>
        internal void OnActiveWorkset()
        {
            WorksetId = Document.GetWorksetTable().GetActiveWorksetId();
            AddParameter("Рабочий набор", StorageType.Integer, BuiltInParameter.ELEM_PARTITION_PARAM).Set(WorksetId.IntegerValue);
        }
    }
}
