// Stand-in for the host's API, written from the add-in's calls.
using Autodesk.Revit.DB;

namespace Autodesk.Revit.UI
{
    /// <summary>Named by a button's AvailabilityClassName: whether the command may run now.</summary>
    public interface IExternalCommandAvailability
    {
        bool IsCommandAvailable(UIApplication applicationData, CategorySet selectedCategories);
    }
}
