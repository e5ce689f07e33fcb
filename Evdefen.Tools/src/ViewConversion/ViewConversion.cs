/*
 * Three Revit commands convert between 2D and 3D views, and all of them share the static geometry
 * helpers in ViewConversionService. A plan, section or elevation becomes an isometric 3D view
 * whose section box covers the source's crop and height. A face picked on a 3D view's section box
 * becomes a floor plan or a section. A third command turns the section box parallel to any picked
 * planar face. Boxes move between the commands as BoundingBoxXYZ values with their own transforms,
 * so corners are always taken in world coordinates through Corners before a new frame is fitted.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;

namespace Evdefen.Commands.ViewConversion
{
    internal static class ViewConversionService
    {
        /// <summary>
        /// Shared tolerance in internal units (feet) for classing a face normal as horizontal or
        /// vertical and for comparing level elevations.
        /// </summary>
        internal const double Tolerance = 1e-7;
        /// <summary>
        /// Name given to the temporary pick shape; DeleteStalePickers matches on it exactly, so
        /// both must keep using this property.
        /// </summary>
        internal static string PickerName => EvdefenProduct.Name + " - 3D";

        /// <summary>
        /// Walks the selection in order and returns the first supported view, resolving a selected
        /// viewport on a sheet to the view it shows; if no selected element qualifies, it falls
        /// back to the active view, or null.
        /// </summary>
        internal static View GetSelectedOrActive2D(UIDocument ui)
        {
            foreach (ElementId id in ui.Selection.GetElementIds())
            {
                Element element = ui.Document.GetElement(id);
                View view = element as View;
                if (view == null && element is Viewport viewport)
                    view = ui.Document.GetElement(viewport.ViewId) as View;
                if (IsSupported2D(view)) return view;
            }
            return IsSupported2D(ui.ActiveView) ? ui.ActiveView : null;
        }

        /// <summary>
        /// Templates are excluded; plans are matched by class, and sections and elevations by view
        /// type.
        /// </summary>
        internal static bool IsSupported2D(View view) => view != null && !view.IsTemplate &&
            (view is ViewPlan ||
             view.ViewType == ViewType.Section ||
             view.ViewType == ViewType.Elevation);

        /// <summary>
        /// Returns the first view family type of the family in collector order, or null if the
        /// document has none.
        /// </summary>
        internal static ViewFamilyType FindType(Document doc, ViewFamily family) =>
            new FilteredElementCollector(doc)
            .OfClass(typeof(ViewFamilyType))
            .Cast<ViewFamilyType>()
            .FirstOrDefault(x => x.ViewFamily == family);

        /// <summary>
        /// Builds the product prefix plus the sanitized source name, then appends the smallest free
        /// number from 2; e.g. with "X - Level 1" and "X - Level 1 2" taken, the result is "X -
        /// Level 1 3".
        /// </summary>
        internal static string UniqueName(Document doc, string source)
        {
            string baseName = EvdefenProduct.Name + " - " + SanitizeViewName(source);
            var existing = new HashSet<string>(new FilteredElementCollector(doc)
                .OfClass(typeof(View))
                .Cast<View>()
                .Select(x => x.Name));
            if (!existing.Contains(baseName)) return baseName;
            int suffix = 2;
            while (existing.Contains(baseName + " " + suffix)) suffix++;
            return baseName + " " + suffix;
        }

        /// <summary>
        /// Turns control characters and the listed punctuation into spaces, then collapses runs of
        /// spaces; e.g. "A/B: C" becomes "A B C". A null, empty or all-removed name falls back to
        /// the fixed word.
        /// </summary>
        private static string SanitizeViewName(string value)
        {
            char[] cleaned = (value ?? "вид")
                .Select(x => char.IsControl(x) || "\\/:{}[]|;<>?`~".IndexOf(x) >= 0 ? ' ' : x)
                .ToArray();
            string sanitized = string.Join(
                " ",
                new string(cleaned).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)).Trim();
            return string.IsNullOrWhiteSpace(sanitized) ? "вид" : sanitized;
        }

        /// <summary>
        /// Returns the eight corners in world coordinates, which is the form that FitBox,
        /// PlanSectionBox and SetPlanCrop expect.
        /// </summary>
        internal static List<XYZ> Corners(BoundingBoxXYZ box)
        {
            var result = new List<XYZ>();
            foreach (double x in new[] { box.Min.X, box.Max.X })
            foreach (double y in new[] { box.Min.Y, box.Max.Y })
            foreach (double z in new[] { box.Min.Z, box.Max.Z })
                result.Add(box.Transform.OfPoint(new XYZ(x, y, z)));
            return result;
        }

        /// <summary>
        /// Takes the world-axis footprint of the plan crop and picks a height range. It defaults to
        /// the level elevation (or the lowest crop corner if the plan has no level) plus 4000 mm.
        /// </summary>
        internal static BoundingBoxXYZ PlanSectionBox(ViewPlan plan)
        {
            List<XYZ> points = Corners(plan.CropBox);
            double lower = plan.GenLevel?.ProjectElevation ?? points.Min(x => x.Z);
            double upper = lower + UnitUtils.ConvertToInternalUnits(4000, UnitTypeId.Millimeters);
            try
            {
                PlanViewRange range = plan.GetViewRange();
                var elevations = new List<double>();
                // Each view-range plane contributes its level elevation plus offset; planes whose
                // level id does not resolve to a Level add nothing.
                foreach (PlanViewPlane plane in new[]
                {
                    PlanViewPlane.CutPlane,
                    PlanViewPlane.TopClipPlane,
                    PlanViewPlane.BottomClipPlane,
                    PlanViewPlane.ViewDepthPlane
                })
                {
                    ElementId id = range.GetLevelId(plane);
                    if (plan.Document.GetElement(id) is Level level)
                        elevations.Add(level.ProjectElevation + range.GetOffset(plane));
                }
                // At least two resolved planes are needed for a range with height. With cut 1200
                // mm and top 2300 mm above a level at 0 and depth at 0, the box spans 0 to 2300
                // mm.
                if (elevations.Count > 1)
                {
                    lower = elevations.Min();
                    upper = elevations.Max();
                }
            }
            catch
            {
                // A valid elevation-based section box is still created below.
            }
            double minX = points.Min(x => x.X), maxX = points.Max(x => x.X);
            double minY = points.Min(x => x.Y), maxY = points.Max(x => x.Y);
            return new BoundingBoxXYZ
            {
                Transform = Transform.Identity,
                Min = new XYZ(minX, minY, lower),
                Max = new XYZ(maxX, maxY, upper)
            };
        }

        /// <summary>
        /// Copies the transform and extents into a new box and forces Enabled, so the copy can be
        /// edited and handed on without touching the view's own box.
        /// </summary>
        internal static BoundingBoxXYZ CloneBox(BoundingBoxXYZ source) => new BoundingBoxXYZ
        {
            Transform = source.Transform,
            Min = source.Min,
            Max = source.Max,
            Enabled = true
        };

        /// <summary>
        /// Fits a box to the section or elevation crop in the view's own frame. Depth is up ×
        /// right, which points toward the viewer, so the X, Y and Z axes passed to FitBox form a
        /// right-handed frame.
        /// </summary>
        internal static BoundingBoxXYZ SectionViewBox(View source)
        {
            List<XYZ> points = Corners(source.CropBox);
            XYZ right = source.RightDirection.Normalize();
            XYZ up = source.UpDirection.Normalize();
            XYZ depth = up.CrossProduct(right).Normalize();
            return FitBox(points, right, depth, up);
        }

        /// <summary>
        /// The box in the frame of the given axes that holds every point; a turned section box built
        /// this way still covers the old one.
        /// </summary>
        internal static BoundingBoxXYZ FitBox(List<XYZ> points, XYZ basisX, XYZ basisY, XYZ basisZ)
        {
            // The caller must pass orthonormal, right-handed axes; the inverse transform below
            // depends on that.
            var transform = Transform.Identity;
            transform.BasisX = basisX;
            transform.BasisY = basisY;
            transform.BasisZ = basisZ;
            // The box is centred on the mean of the points (the eight crop corners of a section), so
            // its local extents are symmetric about their centre.
            transform.Origin = points.Aggregate(XYZ.Zero, (sum, point) => sum + point) / points.Count;
            // Points are re-expressed in the new frame before taking min and max, so the box fits
            // the rotated crop rather than its world-axis bounds.
            List<XYZ> local = points.Select(transform.Inverse.OfPoint).ToList();
            return new BoundingBoxXYZ
            {
                Transform = transform,
                Min = new XYZ(local.Min(x => x.X), local.Min(x => x.Y), local.Min(x => x.Z)),
                Max = new XYZ(local.Max(x => x.X), local.Max(x => x.Y), local.Max(x => x.Z)),
                Enabled = true
            };
        }

        /// <summary>
        /// Removes pick shapes left in the document, matched by PickerName, so only the shape
        /// created in the current run can be picked.
        /// </summary>
        internal static void DeleteStalePickers(Document doc)
        {
            var ids = new FilteredElementCollector(doc)
                .OfClass(typeof(DirectShape))
                .Cast<DirectShape>()
                .Where(x => string.Equals(x.Name, PickerName, StringComparison.Ordinal))
                .Select(x => x.Id)
                .ToList();
            if (ids.Count > 0) doc.Delete(ids);
        }

        /// <summary>
        /// Builds a box-shaped solid in the box's own frame. The bottom rectangle is drawn at z0
        /// and extruded along the box's Z axis by the box height.
        /// </summary>
        internal static DirectShape CreatePicker(Document doc, BoundingBoxXYZ box)
        {
            XYZ P(double x, double y, double z) => box.Transform.OfPoint(new XYZ(x, y, z));
            // Each side is pulled 1 mm inward, so any axis shorter than 2 mm leaves no volume and
            // throws.
            double inset = UnitUtils.ConvertToInternalUnits(1, UnitTypeId.Millimeters);
            double x0 = box.Min.X + inset;
            double y0 = box.Min.Y + inset;
            double z0 = box.Min.Z + inset;
            double x1 = box.Max.X - inset;
            double y1 = box.Max.Y - inset;
            double z1 = box.Max.Z - inset;
            if (x1 <= x0 || y1 <= y0 || z1 <= z0)
                throw new InvalidOperationException("Границы 3D-вида слишком малы.");
            var loop = new CurveLoop();
            XYZ a = P(x0, y0, z0), b = P(x1, y0, z0), c = P(x1, y1, z0), d = P(x0, y1, z0);
            loop.Append(Line.CreateBound(a, b));
            loop.Append(Line.CreateBound(b, c));
            loop.Append(Line.CreateBound(c, d));
            loop.Append(Line.CreateBound(d, a));
            Solid solid = GeometryCreationUtilities.CreateExtrusionGeometry(
                new[] { loop }, box.Transform.BasisZ.Normalize(), (z1 - z0));
            // The shape is a Generic Model DirectShape so that its faces can be picked; the new
            // GUID gives each shape its own data id.
            var shape = DirectShape.CreateElement(doc,
                new ElementId(BuiltInCategory.OST_GenericModel));
            shape.Name = PickerName;
            shape.ApplicationId = "Evdefen";
            shape.ApplicationDataId = Guid.NewGuid().ToString("N");
            shape.SetShape(new GeometryObject[] { solid });
            // Regenerating makes the new geometry present before the user is asked to pick one of
            // its faces.
            doc.Regenerate();
            return shape;
        }

        /// <summary>
        /// Highest level at or below the elevation; the tolerance lets a level lying exactly on the
        /// face count. With levels at 0, 3 and 6 ft and a face at 3 ft, it returns the 3 ft level.
        /// Returns null if every level is higher.
        /// </summary>
        internal static Level NearestLevelBelow(Document doc, double elevation) =>
            new FilteredElementCollector(doc)
            .OfClass(typeof(Level))
            .Cast<Level>()
            .Where(x => x.ProjectElevation <= elevation + Tolerance)
            .OrderByDescending(x => x.ProjectElevation)
            .FirstOrDefault();

        /// <summary>
        /// Expresses the points in the crop box's frame and keeps only their X/Y extents, leaving
        /// the crop's Z range as it was.
        /// </summary>
        internal static void SetPlanCrop(ViewPlan view, IEnumerable<XYZ> worldPoints)
        {
            BoundingBoxXYZ box = view.CropBox;
            Transform cropInverse = box.Transform.Inverse;
            List<XYZ> localPoints = worldPoints.Select(cropInverse.OfPoint).ToList();
            box.Min = new XYZ(localPoints.Min(x => x.X), localPoints.Min(x => x.Y), box.Min.Z);
            box.Max = new XYZ(localPoints.Max(x => x.X), localPoints.Max(x => x.Y), box.Max.Z);
            // The crop is switched on before the changed box is written back, so the new extents
            // take effect in an active crop.
            view.CropBoxActive = true;
            view.CropBoxVisible = true;
            view.CropBox = box;
        }
    }

    [Transaction(TransactionMode.Manual)]
    public sealed class View2DTo3DCommand : IExternalCommand
    {
        public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
        {
            // Every command checks the license first and cancels quietly if it is refused.
            if (!Licensing.LicenseGate.Allow(GetType())) return Result.Cancelled;
            UIDocument ui = data.Application.ActiveUIDocument;
            Document doc = ui?.Document;
            View source = ui == null ? null : ViewConversionService.GetSelectedOrActive2D(ui);
            if (source == null)
            {
                TaskDialog.Show("2D в 3D", "Откройте или выберите план, разрез либо фасад.");
                return Result.Cancelled;
            }
            try
            {
                ViewFamilyType type = ViewConversionService.FindType(doc, ViewFamily.ThreeDimensional);
                using (var tx = new Transaction(doc, EvdefenProduct.Name + ": 2D вид в 3D"))
                {
                    tx.Start();
                    // View creation, naming and the section box all happen in one transaction, so
                    // a failure rolls the new view back.
                    View3D view = View3D.CreateIsometric(doc, type.Id);
                    view.Name = ViewConversionService.UniqueName(doc, source.Name);
                    // Plans get a world-aligned box from the crop footprint and view range;
                    // sections and elevations get a box turned to the view's own axes.
                    BoundingBoxXYZ box = source is ViewPlan plan
                        ? ViewConversionService.PlanSectionBox(plan)
                        : ViewConversionService.SectionViewBox(source);
                    view.SetSectionBox(box);
                    view.IsSectionBoxActive = true;
                    tx.Commit();
                    // The new view is activated only after the transaction commits.
                    ui.ActiveView = view;
                }
                return Result.Succeeded;
            }
            catch (Exception exception)
            {
                message = exception.Message;
                TaskDialog.Show("2D в 3D", exception.Message);
                return Result.Failed;
            }
        }
    }

    [Transaction(TransactionMode.Manual)]
    public sealed class View3DTo2DCommand : IExternalCommand
    {
        public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
        {
            if (!Licensing.LicenseGate.Allow(GetType())) return Result.Cancelled;
            UIDocument ui = data.Application.ActiveUIDocument;
            Document doc = ui?.Document;
            // Requires an active non-template 3D view with its section box on, because the faces
            // to pick come from that box.
            if (!(doc?.ActiveView is View3D view) || view.IsTemplate || !view.IsSectionBoxActive)
            {
                TaskDialog.Show("3D в 2D", "Откройте 3D-вид с включёнными границами 3D-вида.");
                return Result.Cancelled;
            }
            try
            {
                View created;
                // The pick shape lives only inside this transaction: a cancelled pick rolls it back.
                using (var tx = new Transaction(doc, EvdefenProduct.Name + ": 3D вид в 2D"))
                {
                    tx.Start();
                    // Old pick shapes are removed first, so the filter below can only match the
                    // one created here.
                    ViewConversionService.DeleteStalePickers(doc);
                    // The copied box is used both for the pick shape and for the new view's
                    // extents.
                    BoundingBoxXYZ box = ViewConversionService.CloneBox(view.GetSectionBox());
                    DirectShape picker = ViewConversionService.CreatePicker(doc, box);
                    Reference reference = ui.Selection.PickObject(
                        ObjectType.Face, new PickerFilter(picker.Id), "Выберите грань границ 3D-вида");
                    // The face is read from the shape before the shape is deleted, since the
                    // reference points into that element. A face that is not planar becomes null,
                    // which FromFace rejects.
                    PlanarFace face = picker.GetGeometryObjectFromReference(reference) as PlanarFace;
                    doc.Delete(picker.Id);
                    created = FromFace(doc, view.Name, box, face);
                    tx.Commit();
                }
                ui.ActiveView = created;
                return Result.Succeeded;
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                return Result.Cancelled;
            }
            catch (Exception exception)
            {
                message = exception.Message;
                TaskDialog.Show("3D в 2D", exception.Message);
                return Result.Failed;
            }
        }

        /// <summary>
        /// A horizontal face gives a floor plan on the nearest level below it, cropped to the box; a
        /// vertical face gives a section that looks into the box through that face.
        /// </summary>
        internal static View FromFace(Document doc, string sourceName, BoundingBoxXYZ box, PlanarFace face)
        {
            // The face normals of the pick solid point out of the box. A normal within tolerance
            // of ±Z is taken as horizontal, one with near-zero Z as vertical, and any slanted face
            // is refused.
            if (face == null) throw new InvalidOperationException("Выберите плоскую грань границ 3D-вида.");
            XYZ normal = face.FaceNormal.Normalize();
            View result;
            if (Math.Abs(Math.Abs(normal.Z) - 1) < ViewConversionService.Tolerance)
            {
                // The plan's level comes from the face height, but its crop is set from all eight
                // box corners, so the crop covers the whole box footprint.
                Level level = ViewConversionService.NearestLevelBelow(doc, face.Origin.Z)
                    ?? throw new InvalidOperationException("Ниже выбранной грани нет уровня.");
                ViewPlan plan = ViewPlan.Create(doc, ViewConversionService.FindType(doc, ViewFamily.FloorPlan).Id, level.Id);
                ViewConversionService.SetPlanCrop(plan, ViewConversionService.Corners(box));
                result = plan;
            }
            else if (Math.Abs(normal.Z) < ViewConversionService.Tolerance)
            {
                // The view direction points back out of the face, up stays vertical and right
                // completes a right-handed frame.
                BoundingBoxXYZ sectionBox = ViewConversionService.FitBox(
                    ViewConversionService.Corners(box), XYZ.BasisZ.CrossProduct(normal), XYZ.BasisZ, normal);
                result = ViewSection.CreateSection(doc, ViewConversionService.FindType(doc, ViewFamily.Section).Id, sectionBox);
            }
            else throw new InvalidOperationException("Выберите горизонтальную или вертикальную грань.");
            // Both kinds of view are named from the 3D view's name through the same unique-name
            // rule.
            result.Name = ViewConversionService.UniqueName(doc, sourceName);
            return result;
        }
    }

    [Transaction(TransactionMode.Manual)]
    public sealed class Align3DSectionBoxCommand : IExternalCommand
    {
        public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
        {
            if (!Licensing.LicenseGate.Allow(GetType())) return Result.Cancelled;
            UIDocument ui = data.Application.ActiveUIDocument;
            Document doc = ui?.Document;
            if (!(doc?.ActiveView is View3D view) || view.IsTemplate)
            {
                TaskDialog.Show("Выровнять 3D-границы", "Откройте 3D-вид и повторите команду.");
                return Result.Cancelled;
            }
            try
            {
                // Any planar face of any element in the model may be picked; only faces that are
                // not planar are turned away.
                Reference reference = ui.Selection.PickObject(ObjectType.Face, "Выберите плоскую грань");
                if (!(doc.GetElement(reference)?.GetGeometryObjectFromReference(reference) is PlanarFace face))
                {
                    TaskDialog.Show("Выровнять 3D-границы", "Выбранная грань не плоская.");
                    return Result.Cancelled;
                }
                using (var tx = new Transaction(doc, EvdefenProduct.Name + ": выравнивание 3D-границ"))
                {
                    tx.Start();
                    // The new box is fitted to the corners of the current box, so it contains the
                    // old box and may be larger.
                    view.SetSectionBox(AlignedBox(view.GetSectionBox(), face.FaceNormal));
                    view.IsSectionBoxActive = true;
                    tx.Commit();
                }
                return Result.Succeeded;
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                return Result.Cancelled;
            }
            catch (Exception exception)
            {
                message = exception.Message;
                TaskDialog.Show("Выровнять 3D-границы", exception.Message);
                return Result.Failed;
            }
        }

        /// <summary>
        /// The box turned parallel to a face with the given normal, covering the old box's corners: a
        /// vertical face turns it about the vertical axis, any other face tilts its Z onto the normal and
        /// keeps its X as near to the old one as the face allows.
        /// </summary>
        internal static BoundingBoxXYZ AlignedBox(BoundingBoxXYZ box, XYZ faceNormal)
        {
            // For a vertical face, Z stays world up and X runs along the face. For a normal
            // (1,0,0), X becomes (0,1,0) and Y becomes (−1,0,0). For any other face, the normal is
            // flipped to point upward if needed.
            XYZ normal = faceNormal.Normalize();
            bool vertical = Math.Abs(normal.Z) < ViewConversionService.Tolerance;
            XYZ basisZ = vertical ? XYZ.BasisZ : normal.Z > 0 ? normal : -normal;
            XYZ along = vertical ? XYZ.BasisZ.CrossProduct(normal) : box.Transform.BasisX;
            // Removes from the chosen X direction its part along the new Z, then normalizes it, so
            // X is perpendicular to Z. Y = Z × X then completes a right-handed frame.
            XYZ basisX = (along - basisZ * along.DotProduct(basisZ)).Normalize();
            return ViewConversionService.FitBox(ViewConversionService.Corners(box), basisX, basisZ.CrossProduct(basisX), basisZ);
        }
    }

    /// <summary>
    /// Limits a pick to the single element given, while letting any reference on it, such as any of
    /// its faces, pass.
    /// </summary>
    internal sealed class PickerFilter : ISelectionFilter
    {
        private readonly ElementId _id;
        public PickerFilter(ElementId id) => _id = id;
        public bool AllowElement(Element element) => element?.Id == _id;
        public bool AllowReference(Reference reference, XYZ point) => true;
    }
}
