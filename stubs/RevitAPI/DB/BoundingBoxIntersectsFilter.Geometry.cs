// Stand-in for the host's API, written from the add-in's calls.
using System.Linq;
namespace Autodesk.Revit.DB
{
    public partial class BoundingBoxIntersectsFilter
    {
        partial void Intersects(Element element, ref bool passes)
        {
            var box = element.get_BoundingBox(null);
            if (box == null) return;
            var c = (from x in new[] { box.Min.X, box.Max.X } from y in new[] { box.Min.Y, box.Max.Y } from z in new[] { box.Min.Z, box.Max.Z }
                     select box.Transform.OfPoint(new XYZ(x, y, z))).ToList();
            passes = _outline.Intersects(new XYZ(c.Min(p => p.X), c.Min(p => p.Y), c.Min(p => p.Z)), new XYZ(c.Max(p => p.X), c.Max(p => p.Y), c.Max(p => p.Z)), 0);
        }
    }
}
