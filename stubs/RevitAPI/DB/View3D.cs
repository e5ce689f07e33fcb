// Stand-in for the host's API, written from the add-in's calls.
namespace Autodesk.Revit.DB
{
    /// <summary>A 3D view: camera orientation, perspective or not, and its section box.</summary>
    public class View3D : View
    {
        private BoundingBoxXYZ _sectionBox = new BoundingBoxXYZ { Min = new XYZ(-1000, -1000, -1000), Max = new XYZ(1000, 1000, 1000) };

        internal View3D()
        {
            ViewType = ViewType.ThreeD;
            SetOrientation(new ViewOrientation3D(new XYZ(100, -100, 100), new XYZ(-1, 1, 2).Normalize(), new XYZ(-1, 1, -1).Normalize()));
        }

        /// <summary>An isometric 3D view looking down from the south-east; used by tests.</summary>
        internal View3D(string name) : this()
        {
            Name = name;
        }

        public static View3D CreateIsometric(Document document, ElementId viewFamilyTypeId)
        {
            return Place(document, new View3D(), viewFamilyTypeId, "3D вид");
        }

        public static View3D CreatePerspective(Document document, ElementId viewFamilyTypeId)
        {
            return Place(document, new View3D { IsPerspective = true }, viewFamilyTypeId, "3D вид");
        }

        public bool IsPerspective { get; internal set; }

        public bool IsSectionBoxActive { get; set; }

        /// <summary>A copy of the section box (kept even while it is switched off).</summary>
        public BoundingBoxXYZ GetSectionBox()
        {
            return CopyBox(_sectionBox);
        }

        public void SetSectionBox(BoundingBoxXYZ boundingBoxXYZ)
        {
            if (boundingBoxXYZ == null) throw new Autodesk.Revit.Exceptions.ArgumentException("Пустая коробка сечения.");
            _sectionBox = CopyBox(boundingBoxXYZ);
        }

        public ViewOrientation3D GetOrientation()
        {
            return new ViewOrientation3D(Origin, UpDirection, ViewDirection.Negate());
        }

        /// <summary>The view direction points back at the eye; right is up crossed with it.</summary>
        public void SetOrientation(ViewOrientation3D newViewOrientation3D)
        {
            var forward = newViewOrientation3D.ForwardDirection.Normalize();
            var up = newViewOrientation3D.UpDirection.Normalize();
            Origin = newViewOrientation3D.EyePosition;
            ViewDirection = forward.Negate();
            UpDirection = up;
            RightDirection = up.CrossProduct(ViewDirection).Normalize();
        }

        internal override void CopyFrom(View source)
        {
            base.CopyFrom(source);
            var view = source as View3D;
            if (view == null) return;
            IsPerspective = view.IsPerspective;
            IsSectionBoxActive = view.IsSectionBoxActive;
            _sectionBox = CopyBox(view._sectionBox);
        }

        /// <summary>A 3D view cuts by its active section box only.</summary>
        internal override bool WithinExtents(BoundingBoxXYZ box)
        {
            return !IsSectionBoxActive || Overlaps(box, _sectionBox, true);
        }
    }
}
