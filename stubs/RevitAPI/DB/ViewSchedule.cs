// Stand-in for the host's API, written from the add-in's calls.
namespace Autodesk.Revit.DB
{
    /// <summary>A schedule view and its definition (fields, filters, sorting).</summary>
    public class ViewSchedule : View
    {
        internal ViewSchedule()
        {
            ViewType = ViewType.Schedule;
            OverridesAllowed = false;
        }

        /// <summary>A schedule of a category (InvalidElementId for a multi-category one); used by tests.</summary>
        internal ViewSchedule(string name, ElementId categoryId) : this()
        {
            Name = name;
            Definition.CategoryId = categoryId ?? ElementId.InvalidElementId;
        }

        public ScheduleDefinition Definition { get; private set; } = new ScheduleDefinition();

        public bool IsTitleblockRevisionSchedule { get; internal set; }

        internal override bool ShowsModel { get { return false; } }

        /// <summary>
        /// A schedule lists the model elements of its category (any category when multi-category), except those a
        /// test hides in it (standing for its filters).
        /// </summary>
        internal override bool Shows(Element element)
        {
            if (element == null || element is View || element is ElementType || element.ViewSpecific || element.Category == null) return false;
            if (element.IsHidden(this)) return false;
            return Definition.CategoryId == ElementId.InvalidElementId || Definition.CategoryId == element.Category.Id;
        }

        internal override void CopyFrom(View source)
        {
            base.CopyFrom(source);
            var schedule = source as ViewSchedule;
            if (schedule == null) return;
            Definition = schedule.Definition.Copy();
            IsTitleblockRevisionSchedule = schedule.IsTitleblockRevisionSchedule;
        }
    }
}
