// Stand-in for the host's API, written from the add-in's calls.
namespace Autodesk.Revit.DB
{
    /// <summary>
    /// A section (or elevation): its frame comes from the crop box it was made with; it cuts by the crop box,
    /// in depth too while far clipping (VIEWER_BOUND_FAR_CLIPPING) is not 0.
    /// </summary>
    public class ViewSection : View
    {
        internal ViewSection()
        {
            ViewType = ViewType.Section;
        }

        /// <summary>
        /// A section whose crop box is the given box: right along its BasisX, up along BasisY and the view
        /// direction (towards the viewer) along BasisZ, so it sees the box's negative local Z; used by tests.
        /// </summary>
        internal ViewSection(BoundingBoxXYZ sectionBox, string name, ViewType viewType = ViewType.Section) : base(viewType, name)
        {
            var transform = sectionBox.Transform ?? Transform.Identity;
            RightDirection = transform.BasisX.Normalize();
            UpDirection = transform.BasisY.Normalize();
            ViewDirection = transform.BasisZ.Normalize();
            Origin = transform.Origin;
            CropBox = sectionBox;
            CropBoxActive = true;
            // Far clipping is on, at the depth of the box.
            AddParameter("Подрезка дальнего плана", StorageType.Integer, BuiltInParameter.VIEWER_BOUND_FAR_CLIPPING).Set(1);
            AddParameter("Смещение дальнего плана", StorageType.Double, BuiltInParameter.VIEWER_BOUND_OFFSET_FAR).Set(sectionBox.Max.Z - sectionBox.Min.Z);
        }

        public static ViewSection CreateSection(Document document, ElementId viewFamilyTypeId, BoundingBoxXYZ sectionBox)
        {
            if (sectionBox == null) throw new Autodesk.Revit.Exceptions.ArgumentException("Не задана область разреза.");
            return Place(document, new ViewSection(sectionBox, string.Empty), viewFamilyTypeId, "Разрез");
        }

        internal override bool WithinExtents(BoundingBoxXYZ box)
        {
            var crop = CropBox;
            var farClipping = get_Parameter(BuiltInParameter.VIEWER_BOUND_FAR_CLIPPING);
            return !CropBoxActive || crop == null || Overlaps(box, crop, farClipping == null || farClipping.AsInteger() != 0);
        }
    }
}
