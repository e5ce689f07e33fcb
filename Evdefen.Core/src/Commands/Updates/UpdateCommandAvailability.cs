using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace Evdefen.Commands.Updates
{
    /// <summary>
    /// Настройки, версии и лицензия нужны и без открытого проекта, поэтому кнопка доступна
    /// всегда, в том числе на стартовой странице Revit.
    /// </summary>
    public sealed class UpdateCommandAvailability : IExternalCommandAvailability
    {
        public bool IsCommandAvailable(UIApplication applicationData, CategorySet selectedCategories)
        {
            return true;
        }
    }
}
