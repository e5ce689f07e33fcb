/*
 * Builds a 3D crop (section box) around a clash in a Revit model and handles the clash list's
 * selection events. ExecuteCrop finds the clash's elements, and BuildSectionBox turns them into a
 * box in one of three ways: a solid or box overlap of the first two elements, the union of all
 * element boxes, or a cube centred on the report's clash point. A transaction then applies the box
 * to a per-user 3D view and orients its camera, and after the commit the view is activated, zoomed
 * and given a selection. All AxisBounds are gathered in host model coordinates, because element
 * boxes and solids are moved by each element's ModelTransform. The selection handlers keep
 * _selectedClashes in step with the list and pass control to ShowClash or ShowGroup.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace Evdefen.Commands.Collisions.Views.Pages
{
    public partial class ClashPage : UserControl, IDisposable
    {
        /// <summary>
        /// Zooms the open view to the union of the elements' boxes. It returns silently on null
        /// input or when no element yields a box.
        /// </summary>
        private static void ZoomCurrentViewToElements(
            UIDocument uiDocument,
            View view,
            IEnumerable<LocatedElement> elements)
        {
            if (uiDocument == null || view == null || elements == null) return;

            // The sequence is materialised once because GetCombinedElementBounds enumerates it,
            // and it returns null when no element has a bounding box.
            var bounds = GetCombinedElementBounds(elements.ToList());
            if (bounds == null || !bounds.IsValid) return;

            ZoomCurrentViewToBounds(uiDocument, view, bounds);
        }

        private static void ZoomCurrentViewToSectionBox(
            UIDocument uiDocument,
            View3D view,
            BoundingBoxXYZ sectionBox)
        {
            if (sectionBox == null) return;

            // All eight transformed corners are added, so a rotated section box is still fully
            // enclosed by the axis-aligned bounds.
            var bounds = new AxisBounds();
            foreach (var corner in GetCorners(sectionBox))
                bounds.Add(corner);

            ZoomCurrentViewToBounds(uiDocument, view, bounds);
        }

        private static void ZoomCurrentViewToBounds(
            UIDocument uiDocument,
            View view,
            AxisBounds bounds)
        {
            if (uiDocument == null || view == null || bounds == null || !bounds.IsValid) return;

            // Zooming works only through a UIView, so if the view is not open in a window nothing
            // happens.
            var uiView = uiDocument.GetOpenUIViews()
                .FirstOrDefault(candidate => candidate.ViewId == view.Id);
            if (uiView == null) return;

            var size = bounds.Maximum - bounds.Minimum;
            // Padding is 15% of the largest extent but at least 1 foot on every side. For bounds
            // of 20×4×3 ft the padding is 3 ft; for 2×1×1 ft, 0.3 is raised to 1.0.
            var padding = Math.Max(1.0, Math.Max(size.X, Math.Max(size.Y, size.Z)) * 0.15);
            var padding3d = new XYZ(padding, padding, padding);

            uiView.ZoomAndCenterRectangle(
                bounds.Minimum - padding3d,
                bounds.Maximum + padding3d);
        }

        /// <summary>
        /// Computes a section box for the clash, applies it to the user's clash view, then shows
        /// and selects the elements, logging the time of each phase.
        /// </summary>
        private void ExecuteCrop(ClashItem clash)
        {
            if (!RequireOpenProject()) return;

            // A single stopwatch is read at checkpoints, and the logged phase times are
            // differences between consecutive readings.
            var totalTimer = Stopwatch.StartNew();

            BuildDocumentDictionary();

            var elements = GetSelectedElements(clash);

            var lookupMs = totalTimer.ElapsedMilliseconds;

            // Either found elements or a clash point from the report is enough, because
            // BuildSectionBox can centre a box on the point alone.
            if (elements.Count == 0 && !clash.HasClashPoint)
            {
                MessageBox.Show(
                    "Не удалось найти элементы и в отчёте отсутствует точка конфликта.");
                return;
            }

            try
            {
                var sectionBox = BuildSectionBox(elements, clash);

                var geometryMs = totalTimer.ElapsedMilliseconds;

                // Null means no clash point could be resolved and no element had usable bounds.
                if (sectionBox == null)
                {
                    MessageBox.Show("Не удалось получить геометрию элементов.");
                    return;
                }

                var uiDocument = _uiApp.ActiveUIDocument;
                var document = uiDocument.Document;
                View3D view;

                // View creation and section-box changes modify the document, so they run inside
                // this transaction. If an exception is thrown before Commit, the using block
                // disposes the transaction without committing it.
                using (var t = new Transaction(
                    document,
                    EvdefenProduct.Name + ": 3D-обрезка коллизии"))
                {
                    t.Start();

                    view = GetOrCreateClashView(document, _revitUserName);

                    view.IsSectionBoxActive = true;
                    view.SetSectionBox(sectionBox);
                    OrientViewToSectionBox(view, sectionBox);

                    t.Commit();
                }

                var transactionMs = totalTimer.ElapsedMilliseconds;

                // The view is activated only after the commit, because Revit does not allow
                // changing the active view while a transaction is open.
                uiDocument.ActiveView = view;
                var activateMs = totalTimer.ElapsedMilliseconds;

                uiDocument.RefreshActiveView();
                ZoomCurrentViewToSectionBox(uiDocument, view, sectionBox);
                SelectLocatedElements(uiDocument, elements);
                var uiMs = totalTimer.ElapsedMilliseconds;

                // Example: lookupMs=40, geometryMs=55 and transactionMs=90 give область=15 and
                // транзакция=35.
                EvdefenLogger.Info(
                    "3D-обрезка «" + clash.Name + "»: "
                    + "найдено элементов=" + elements.Count + "; "
                    + "поиск=" + lookupMs + " мс; "
                    + "область=" + (geometryMs - lookupMs) + " мс; "
                    + "транзакция=" + (transactionMs - geometryMs) + " мс; "
                    + "открытие вида=" + (activateMs - transactionMs) + " мс; "
                    + "выделение=" + (uiMs - activateMs) + " мс; "
                    + "всего=" + uiMs + " мс.");
            }
            catch (Exception ex)
            {
                // Any failure in box building, the transaction, activation or selection reaches
                // this point. It is logged and shown to the user rather than propagated to Revit.
                EvdefenLogger.Error("Ошибка построения 3D-обрезки.", ex);
                MessageBox.Show(
                    ex.Message,
                    "Ошибка 3D-обрезки",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        private static void SelectLocatedElements(
            UIDocument uiDocument,
            IEnumerable<LocatedElement> elements)
        {
            if (uiDocument == null || elements == null) return;

            // Linked elements are skipped because their ids belong to the link document, not the
            // active one. Duplicate ids are collapsed by IntegerValue.
            var ids = elements
                .Where(element => element != null && !element.IsLinked)
                .Select(element => element.Element.Id)
                .Where(id => id != null && id != ElementId.InvalidElementId)
                .GroupBy(id => id.IntegerValue)
                .Select(group => group.First())
                .ToList();

            // This replaces the current selection rather than adding to it, so an empty list
            // clears it.
            uiDocument.Selection.SetElementIds(ids);
        }

        /// <summary>
        /// Returns the one 3D view reserved for this user, found by exact name among non-template
        /// views. If none exists, it creates an isometric view from the first 3D view family type,
        /// so it must run inside an open transaction.
        /// </summary>
        private static View3D GetOrCreateClashView(Document document, string userName)
        {
            var viewName = EvdefenProduct.Name + " — Коллизия — " +
                           SanitizeViewName(userName);

            var existingView = new FilteredElementCollector(document)
                .OfClass(typeof(View3D))
                .Cast<View3D>()
                .FirstOrDefault(view =>
                    !view.IsTemplate &&
                    view.Name == viewName);

            if (existingView != null)
                return existingView;

            // First throws when the document has no three-dimensional view family type, and the
            // caller's catch reports that.
            var viewType = new FilteredElementCollector(document)
                .OfClass(typeof(ViewFamilyType))
                .Cast<ViewFamilyType>()
                .First(type => type.ViewFamily == ViewFamily.ThreeDimensional);

            var view = View3D.CreateIsometric(document, viewType.Id);

            view.Name = viewName;
            return view;
        }

        /// <summary>
        /// Strips characters Revit rejects in view names, turns underscores into hyphens and trims
        /// the result. For example, "ivan_petrov:" becomes "ivan-petrov". Null, empty or
        /// all-invalid input falls back to "Пользователь".
        /// </summary>
        private static string SanitizeViewName(string value)
        {
            var invalid = new[]
            {
                '\\', ':', '{', '}', '[', ']', '|', ';',
                '<', '>', '?', '`', '~'
            };

            var safe = new string((value ?? "")
                .Where(character => !invalid.Contains(character))
                .ToArray())
                .Replace('_', '-')
                .Trim();

            return string.IsNullOrWhiteSpace(safe)
                ? "Пользователь"
                : safe;
        }

        /// <summary>
        /// Aims the camera at the box centre from a fixed diagonal direction, so every crop opens
        /// with the same viewing angle.
        /// </summary>
        private static void OrientViewToSectionBox(View3D view, BoundingBoxXYZ sectionBox)
        {
            if (view == null || sectionBox == null) return;

            // Min and Max are in the box's local frame, so the centre is mapped to model
            // coordinates through the box transform.
            var localCenter = (sectionBox.Min + sectionBox.Max) * 0.5;
            var transform = sectionBox.Transform ?? Transform.Identity;
            var center = transform.OfPoint(localCenter);

            // The camera distance is 1.8 times the box diagonal but at least 10 ft. A 20 ft
            // diagonal places the eye 36 ft away.
            var distance = Math.Max(sectionBox.Max.DistanceTo(sectionBox.Min) * 1.8, 10.0);
            var viewDirection = new XYZ(-1.0, 1.0, -0.65).Normalize();
            // The second vector passed to ViewOrientation3D is the up direction. The cross
            // products make it perpendicular to the view direction and keep it in the vertical
            // plane through that direction with positive Z, so the model does not appear rolled.
            var horizontalRight = viewDirection.CrossProduct(XYZ.BasisZ)
                .Normalize()
                .CrossProduct(viewDirection)
                .Normalize();
            // The eye is moved back along the forward direction, which puts it above the centre
            // and toward +X and -Y.
            var eye = center - (viewDirection * distance);

            view.SetOrientation(new ViewOrientation3D(eye, horizontalRight, viewDirection));
        }

        /// <summary>
        /// Chooses a box in this order: a cube around a resolved clash point; otherwise a scaled
        /// box from element bounds; otherwise null.
        /// </summary>
        private BoundingBoxXYZ BuildSectionBox(
            IList<LocatedElement> elements,
            ClashItem clash)
        {
            AxisBounds elementBounds = null;

            // Only the first two elements are intersected. An exact solid intersection is tried
            // first, and the overlap of their bounding boxes is the fallback.
            if (_settings.CropByIntersection && elements.Count >= 2)
            {
                elementBounds =
                    TryGetSolidIntersectionBounds(elements[0], elements[1]) ??
                    TryGetBoundingBoxIntersection(elements[0], elements[1]);
            }

            if (elementBounds == null)
                elementBounds = GetCombinedElementBounds(elements);

            // The element bounds also decide which unit interpretation of the clash point is
            // believed, and whether the point is close enough to use.
            var point = ResolveClashPoint(clash, elementBounds);

            if (point != null)
                return CreatePointSectionBox(
                    point,
                    _settings.CropScaleFactor,
                    clash.Distance,
                    clash.ClashPointUnit);

            if (elementBounds != null)
            {
                return CreateScaledSectionBox(
                    elementBounds,
                    _settings.CropScaleFactor);
            }

            return null;
        }

        /// <summary>
        /// The report's coordinates may be in feet, metres or millimetres, and in shared or
        /// internal coordinates. Each combination becomes a candidate, and the one nearest the
        /// element bounds wins if it lies within tolerance.
        /// </summary>
        private XYZ ResolveClashPoint(ClashItem clash, AxisBounds elementBounds)
        {
            if (clash == null || !clash.HasClashPoint) return null;

            var loaded = new XYZ(
                clash.ClashPointX.Value,
                clash.ClashPointY.Value,
                clash.ClashPointZ.Value);
            var declaredUnitFactor = UnitFactorToFeet(clash.ClashPointUnit);
            // Distinct removes repeated factors. For example, a declared "m" collapses with the
            // metre entry, so its candidates are not tested twice.
            var factors = new[]
            {
                declaredUnitFactor,
                UnitFactorToFeet("ft"),
                UnitFactorToFeet("m"),
                UnitFactorToFeet("mm")
            }.Distinct().ToArray();

            var candidates = new List<XYZ>();
            Transform inverseTransform = null;

            try
            {
                // The project location's total transform maps internal to shared coordinates, so
                // its inverse brings report points into internal coordinates. On failure only the
                // untransformed candidates are tried.
                inverseTransform = _uiApp.ActiveUIDocument.Document
                    .ActiveProjectLocation.GetTotalTransform().Inverse;
            }
            catch {}

            // Единицу измерения выбираем проверкой попадания точки в область столкновения.
            foreach (var factor in factors)
            {
                var sharedCandidate = loaded * factor;
                candidates.Add(sharedCandidate);

                if (inverseTransform != null)
                    candidates.Add(inverseTransform.OfPoint(sharedCandidate));
            }

            // With no bounds to test against, the declared unit is trusted and the
            // shared-to-internal transform is applied when available.
            if (elementBounds == null)
            {
                var declaredPoint = loaded * declaredUnitFactor;
                return inverseTransform == null
                    ? declaredPoint
                    : inverseTransform.OfPoint(declaredPoint);
            }

            // OrderBy is stable, so on ties the declared unit wins, and an untransformed candidate
            // wins over its transformed twin.
            var best = candidates
                .OrderBy(candidate => DistanceToBounds(candidate, elementBounds))
                .FirstOrDefault();

            if (best == null) return null;

            var diagonal = elementBounds.Minimum.DistanceTo(elementBounds.Maximum);
            // Tolerance is 25% of the bounds diagonal, at least 10 ft. A diagonal of 8 gives 10,
            // and 100 gives 25. A farther point is rejected, and BuildSectionBox falls back to the
            // element box.
            var tolerance = Math.Max(10.0, diagonal * 0.25);
            return DistanceToBounds(best, elementBounds) <= tolerance ? best : null;
        }

        /// <summary>
        /// Returns the factor that converts a length in the given unit to Revit's internal feet.
        /// Matching ignores case and surrounding spaces, and an empty or unknown unit is read as
        /// metres. For example, " MM" gives 1/304.8, so 1000 becomes about 3.28 ft.
        /// </summary>
        private static double UnitFactorToFeet(string units)
        {
            switch ((units ?? "").Trim().ToLowerInvariant())
            {
                case "mm":
                case "millimeter":
                case "millimeters":
                    return 1.0 / 304.8;

                case "cm":
                case "centimeter":
                case "centimeters":
                    return 1.0 / 30.48;

                case "ft":
                case "feet":
                    return 1.0;

                case "m":
                case "meter":
                case "meters":
                default:
                    return 1.0 / 0.3048;
            }
        }

        /// <summary>
        /// Euclidean distance from a point to an axis-aligned box, zero inside it. Point (12,0,0)
        /// against X 0..10 (with Y and Z inside) gives 2.
        /// </summary>
        private static double DistanceToBounds(XYZ point, AxisBounds bounds)
        {
            var dx = point.X < bounds.Minimum.X ? bounds.Minimum.X - point.X
                   : point.X > bounds.Maximum.X ? point.X - bounds.Maximum.X : 0.0;
            var dy = point.Y < bounds.Minimum.Y ? bounds.Minimum.Y - point.Y
                   : point.Y > bounds.Maximum.Y ? point.Y - bounds.Maximum.Y : 0.0;
            var dz = point.Z < bounds.Minimum.Z ? bounds.Minimum.Z - point.Z
                   : point.Z > bounds.Maximum.Z ? point.Z - bounds.Maximum.Z : 0.0;

            return Math.Sqrt(dx * dx + dy * dy + dz * dz);
        }

        /// <summary>
        /// Builds an axis-aligned cube centred on the point. The half size is |distance| converted
        /// to feet × max(1, scale) × 2, at least 2 ft. Distance 500 mm with scale 1.5 gives about
        /// 4.92 ft; a null distance gives 2 ft.
        /// </summary>
        private static BoundingBoxXYZ CreatePointSectionBox(XYZ point, double scale, double? distance, string units)
        {
            // The distance uses the report's declared unit, not whichever factor ResolveClashPoint
            // picked for the point.
            var distanceInFeet = Math.Abs(distance ?? 0.0) * UnitFactorToFeet(units);
            var halfSize = Math.Max(2.0, distanceInFeet * Math.Max(1.0, scale) * 2.0);
            var halfVector = new XYZ(halfSize, halfSize, halfSize);

            return new BoundingBoxXYZ
            {
                Transform = Transform.Identity,
                Min = point - halfVector,
                Max = point + halfVector
            };
        }

        /// <summary>
        /// Intersects every pair of solids from the two elements and returns the union of the boxes
        /// of the non-empty intersections, or null if none succeeds.
        /// </summary>
        private static AxisBounds TryGetSolidIntersectionBounds(
            LocatedElement firstElement,
            LocatedElement secondElement)
        {
            var firstSolids = GetElementSolids(firstElement).ToList();
            var secondSolids = GetElementSolids(secondElement).ToList();

            var result = new AxisBounds();

            foreach (var first in firstSolids)
            {
                foreach (var second in secondSolids)
                {
                    try
                    {
                        var intersection = BooleanOperationsUtils.ExecuteBooleanOperation(
                            first,
                            second,
                            BooleanOperationsType.Intersect);

                        // Intersections without faces or with a volume at or below 1e-9 cubic feet
                        // are treated as no contact.
                        if (intersection == null ||
                            intersection.Faces.Size == 0 ||
                            intersection.Volume <= 0.000000001)
                        {
                            continue;
                        }

                        // The intersection box is taken with an identity transform, unlike element
                        // boxes. The solids are already in host coordinates, so no model transform
                        // is applied here.
                        AddBox(result, intersection.GetBoundingBox(), Transform.Identity);
                    }
                    catch
                    {
                        // Некоторые производные коллизий не замыкаются boolean-операцией.
                        // В таком случае используется пересечение BoundingBox.
                    }
                }
            }

            if (!result.IsValid) return null;
            return result;
        }

        /// <summary>
        /// Lazy sequence of an element's solids in host coordinates. It yields nothing for a null
        /// element, failed geometry extraction or missing geometry.
        /// </summary>
        private static IEnumerable<Solid> GetElementSolids(LocatedElement locatedElement)
        {
            if (locatedElement == null) yield break;

            // References are not needed for a boolean operation, and non-visible objects are
            // included so hidden solid parts still count.
            var options = new Options
            {
                ComputeReferences = false,
                IncludeNonVisibleObjects = true
            };

            GeometryElement geometry = null;

            try
            {
                geometry = locatedElement.Element.get_Geometry(options);
            }
            catch
            {
                yield break;
            }

            if (geometry == null) yield break;

            // Solids are moved by the element's model transform, so linked solids land in host
            // coordinates.
            var modelTransform = locatedElement.ModelTransform;

            foreach (var solid in EnumerateSolids(geometry))
                yield return modelTransform.IsIdentity
                    ? solid
                    : SolidUtils.CreateTransformed(solid, modelTransform);
        }

        /// <summary>
        /// Walks the geometry recursively. A solid with faces and edges is yielded directly,
        /// instances are expanded through their instance geometry, and curves, meshes and empty
        /// solids are skipped.
        /// </summary>
        private static IEnumerable<Solid> EnumerateSolids(GeometryElement geometry)
        {
            foreach (var geometryObject in geometry)
            {
                var solid = geometryObject as Solid;
                if (solid != null && solid.Faces.Size > 0 && solid.Edges.Size > 0)
                {
                    yield return solid;
                    continue;
                }

                var instance = geometryObject as GeometryInstance;
                if (instance == null) continue;

                var instanceGeometry = instance.GetInstanceGeometry();

                if (instanceGeometry == null) continue;

                foreach (var nestedSolid in EnumerateSolids(instanceGeometry))
                    yield return nestedSolid;
            }
        }

        /// <summary>
        /// Overlap of the two elements' host-space boxes. Ranges X 0..10 and 8..15 give 8..10. Zero
        /// or negative overlap on any axis, such as touching faces, returns null.
        /// </summary>
        private static AxisBounds TryGetBoundingBoxIntersection(
            LocatedElement first,
            LocatedElement second)
        {
            var firstBounds = GetElementBounds(first);
            var secondBounds = GetElementBounds(second);

            if (firstBounds == null || secondBounds == null) return null;

            var minimum = new XYZ(
                Math.Max(firstBounds.Minimum.X, secondBounds.Minimum.X),
                Math.Max(firstBounds.Minimum.Y, secondBounds.Minimum.Y),
                Math.Max(firstBounds.Minimum.Z, secondBounds.Minimum.Z));

            var maximum = new XYZ(
                Math.Min(firstBounds.Maximum.X, secondBounds.Maximum.X),
                Math.Min(firstBounds.Maximum.Y, secondBounds.Maximum.Y),
                Math.Min(firstBounds.Maximum.Z, secondBounds.Maximum.Z));

            if (maximum.X <= minimum.X ||
                maximum.Y <= minimum.Y ||
                maximum.Z <= minimum.Z)
            {
                return null;
            }

            return new AxisBounds(minimum, maximum);
        }

        /// <summary>
        /// Union of all element boxes. Elements without a box are skipped, and null is returned
        /// when none contributes.
        /// </summary>
        private static AxisBounds GetCombinedElementBounds(IEnumerable<LocatedElement> elements)
        {
            var result = new AxisBounds();

            foreach (var locatedElement in elements)
            {
                var bounds = GetElementBounds(locatedElement);
                if (bounds == null) continue;

                result.Add(bounds.Minimum);
                result.Add(bounds.Maximum);
            }

            if (!result.IsValid) return null;
            return result;
        }

        /// <summary>
        /// Passing null requests the model bounding box rather than a view-specific one. Its
        /// corners go through the box transform and then the element's ModelTransform into host
        /// coordinates.
        /// </summary>
        private static AxisBounds GetElementBounds(LocatedElement element)
        {
            var box = element.Element.get_BoundingBox(null);
            if (box == null) return null;

            var result = new AxisBounds();
            AddBox(result, box, element.ModelTransform);

            if (!result.IsValid) return null;
            return result;
        }

        private static void AddBox(
            AxisBounds target,
            BoundingBoxXYZ box,
            Transform additionalTransform)
        {
            if (box == null) return;

            // All eight corners are transformed because a rotated box's extremes need not lie at
            // Min or Max.
            foreach (var corner in GetCorners(box))
                target.Add(additionalTransform.OfPoint(corner));
        }

        /// <summary>
        /// Scales each half-extent about the centre with a floor of 0.5 ft per axis. X 0..4 with
        /// scale 1.5 gives -1..5, and a flat Z extent still becomes 1 ft thick.
        /// </summary>
        private static BoundingBoxXYZ CreateScaledSectionBox(AxisBounds bounds, double scale)
        {
            var center = (bounds.Minimum + bounds.Maximum) * 0.5;
            var halfX = Math.Max((bounds.Maximum.X - bounds.Minimum.X) * 0.5 * scale, 0.5);
            var halfY = Math.Max((bounds.Maximum.Y - bounds.Minimum.Y) * 0.5 * scale, 0.5);
            var halfZ = Math.Max((bounds.Maximum.Z - bounds.Minimum.Z) * 0.5 * scale, 0.5);
            var halfVector = new XYZ(halfX, halfY, halfZ);

            return new BoundingBoxXYZ
            {
                Transform = Transform.Identity,
                Min = center - halfVector,
                Max = center + halfVector
            };
        }

        /// <summary>
        /// Yields the eight corner combinations of Min and Max, each mapped through the box's own
        /// transform into model coordinates.
        /// </summary>
        private static IEnumerable<XYZ> GetCorners(BoundingBoxXYZ box)
        {
            var min = box.Min;
            var max = box.Max;

            for (var x = 0; x < 2; x++)
            {
                for (var y = 0; y < 2; y++)
                {
                    for (var z = 0; z < 2; z++)
                    {
                        var localCorner = new XYZ(
                            x == 0 ? min.X : max.X,
                            y == 0 ? min.Y : max.Y,
                            z == 0 ? min.Z : max.Z);

                        yield return box.Transform.OfPoint(localCorner);
                    }
                }
            }
        }

        /// <summary>
        /// Shows a confirmation naming the selected clash, and does nothing when no clash is
        /// selected.
        /// </summary>
        private void OnMarkFixedClick(object sender, RoutedEventArgs e)
        {
            if (_selectedClash == null) return;
            MessageBox.Show("Коллизия \"" + _selectedClash.Name + "\" отмечена как исправленная.");
        }

        private void OnMarkNotFixedClick(object sender, RoutedEventArgs e)
        {
            if (_selectedClash == null) return;
            MessageBox.Show("Коллизия \"" + _selectedClash.Name + "\" отмечена как не исправленная.");
        }

        /// <summary>
        /// Updates the multi-selection set from the change deltas, then shows the last added clash
        /// or the list's current item. If only removals occurred and nothing remains selected,
        /// _selectedClash keeps its previous value.
        /// </summary>
        private void CollisionSelected(object sender, SelectionChangedEventArgs e)
        {
            var list = sender as ListView;
            if (list == null) return;

            foreach (var removed in e.RemovedItems.OfType<ClashItem>())
                _selectedClashes.Remove(removed);

            foreach (var added in e.AddedItems.OfType<ClashItem>())
                _selectedClashes.Add(added);

            var clash = e.AddedItems.OfType<ClashItem>().LastOrDefault() ?? list.SelectedItem as ClashItem;
            if (clash == null) return;

            _selectedClash = clash;
            ShowClash(clash);
        }

        /// <summary>
        /// A group header resolves its ClashGroup through its first clash in _groupByClash. The
        /// list and selection state are cleared before the group is shown, and Handled stops the
        /// click from bubbling further.
        /// </summary>
        private void OnFlatGroupHeaderClick(object sender, RoutedEventArgs e)
        {
            if (!(sender is Button button) || !(button.DataContext is CollectionViewGroup group))
                return;

            var firstClash = group.Items.OfType<ClashItem>().FirstOrDefault();
            var clashGroup = firstClash != null &&
                             _groupByClash.TryGetValue(firstClash, out var mappedGroup)
                ? mappedGroup
                : null;

            if (clashGroup == null) return;

            CollisionsList.UnselectAll();
            _selectedClashes.Clear();
            _selectedClash = null;
            ShowGroup(clashGroup);
            e.Handled = true;
        }

        /// <summary>
        /// Unlike a header click, expanding a group clears only _selectedClash and leaves the list
        /// selection and _selectedClashes unchanged.
        /// </summary>
        private void GroupExpanded(object sender, RoutedEventArgs e)
        {
            if (!(sender is Expander expander)) return;

            var clashGroup = expander.DataContext as ClashGroup;
            if (clashGroup == null) return;

            _selectedClash = null;
            ShowGroup(clashGroup);
            e.Handled = true;
        }
    }
}
