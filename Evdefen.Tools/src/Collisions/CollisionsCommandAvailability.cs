using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace Evdefen.Commands.Collisions
{
    /// <summary>
    /// Отчёты, статусы и комментарии смотрят и без открытого проекта, поэтому кнопка менеджера
    /// коллизий доступна всегда, в том числе на стартовой странице Revit.
    /// </summary>
    public sealed class CollisionsCommandAvailability : IExternalCommandAvailability
    {
        public bool IsCommandAvailable(UIApplication applicationData, CategorySet selectedCategories)
        {
            return true;
        }
    }
}
