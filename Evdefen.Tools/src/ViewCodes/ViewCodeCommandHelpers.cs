/*
 * Captures the state of the active Revit view into a ViewCodeData and later reapplies it. Capture
 * reads crop and section boxes, level, 3D camera, zoom corners and selection. Restore first picks
 * the target view: the same element id in the same model, otherwise a fallback found by projection
 * or level. It then activates that view, reapplies crop, section box and camera in one
 * transaction, restores the selection, and hands the zoom to DeferredZoomService. That service
 * keeps one pending zoom in static fields, applies it on the next Idling event, then clears them.
 * Most failures surface as task dialogs and false returns, while the model guid lookup throws.
 */
using System;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace Evdefen.Commands.ViewCodes
{
    /// <summary>
    /// Holds at most one pending zoom request; a new Schedule replaces any earlier one, so only the
    /// latest restore gets zoomed.
    /// </summary>
    internal static class DeferredZoomService
    {
        /// <summary>
        /// Application whose Idling event is subscribed; null when no zoom is pending.
        /// </summary>
        private static UIApplication _application;
        private static ElementId _viewId;
        /// <summary>
        /// Opposite zoom corners as returned by UIView.GetZoomCorners, later passed to
        /// ZoomAndCenterRectangle.
        /// </summary>
        private static XYZ _corner1;
        private static XYZ _corner2;

        public static void Schedule(UIApplication application, ElementId viewId, XYZ corner1, XYZ corner2)
        {
            // Unsubscribing the previous request first keeps the handler attached once, so two
            // quick restores do not zoom twice.
            if (_application != null)
                _application.Idling -= OnIdling;

            _application = application;
            _viewId = viewId;
            _corner1 = corner1;
            _corner2 = corner2;
            _application.Idling += OnIdling;
        }

        private static void OnIdling(object sender, Autodesk.Revit.UI.Events.IdlingEventArgs args)
        {
            // Falls back to the stored application when the sender is not a UIApplication.
            var application = sender as UIApplication ?? _application;
            // Unsubscribes at once so the zoom runs a single time, even when the code below
            // returns early or throws.
            application.Idling -= OnIdling;

            try
            {
                var uiDocument = application.ActiveUIDocument;
                // If the user switched to another view before Revit went idle, the zoom is dropped
                // instead of being applied to the wrong window.
                if (uiDocument == null || uiDocument.ActiveView.Id != _viewId)
                    return;

                var uiView = uiDocument.GetOpenUIViews()
                    .FirstOrDefault(x => x.ViewId == _viewId);
                if (uiView == null)
                    return;

                // Revit may recalculate the view extents while previous crop commands are being applied.
                // Refreshing first keeps the final zoom in the same state that the user sees in the UI.
                uiDocument.RefreshActiveView();
                uiView.ZoomAndCenterRectangle(_corner1, _corner2);
            }
            catch (Exception ex)
            {
                TaskDialog.Show("Код вида", "Вид открыт, но не удалось восстановить зум:\n" + ex.Message);
            }
            finally
            {
                // Clearing in finally means every outcome, the early returns included, leaves no
                // pending state behind.
                _application = null;
                _viewId = null;
                _corner1 = null;
                _corner2 = null;
            }
        }
    }

    internal static class ViewCodeCommandHelpers
    {
        /// <summary>
        /// The capture the three copy commands share: model, view, crop and section box, level,
        /// 3D camera, zoom and selection of the active view.
        /// </summary>
        public static ViewCodeData Capture(UIDocument uiDocument, View view, UIView uiView)
        {
            // Element ids are stored as plain integers and are only meaningful together with the
            // model guid captured here; Restore compares that guid before reusing them.
            var data = new ViewCodeData
            {
                SourceDocumentGuid = GetDocumentGuid(uiDocument.Document),
                ViewElementId = view.Id.IntegerValue,
                ViewType = view.ViewType
            };
            // Crop and section state carry their own success flags, so a view type that rejects
            // these properties still yields a usable code.
            CaptureCropState(view, data);

            var level = view.GenLevel;
            // A level's name and elevation let FindFallbackView pick a matching plan in another
            // model.
            if (level != null)
            {
                data.HasLevel = true;
                data.LevelName = level.Name;
                data.LevelElevation = level.Elevation;
            }

            // Only 3D views record a camera; HasOrientation then steers FindFallbackView toward 3D
            // views.
            if (view is View3D view3d)
            {
                var orientation = view3d.GetOrientation();
                data.HasOrientation = true;
                data.IsPerspective = view3d.IsPerspective;
                data.Eye = orientation.EyePosition;
                data.Up = orientation.UpDirection;
                data.Forward = orientation.ForwardDirection;
            }

            // Index 0 and 1 are two opposite corners of the visible area, stored as-is for
            // ZoomAndCenterRectangle.
            var corners = uiView.GetZoomCorners();
            data.ZoomCorner1 = corners[0];
            data.ZoomCorner2 = corners[1];
            data.SelectedElementIds = uiDocument.Selection.GetElementIds().Select(x => x.IntegerValue).ToList();
            return data;
        }

        /// <summary>
        /// Opens the saved view (or a substitute when it is gone or the code comes from another
        /// model), restores crop, section box and camera in one transaction, then the selection,
        /// and leaves the zoom for the next Idling.
        /// </summary>
        public static bool Restore(UIApplication application, ViewCodeData data)
        {
            var uiDocument = application.ActiveUIDocument;
            var document = uiDocument.Document;
            // Ids resolve only in the model the code was made in; elsewhere the view is picked by
            // level or projection and the selection is skipped.
            var sameModel = data.SourceDocumentGuid == GetDocumentGuid(document);
            var view = sameModel ? document.GetElement(new ElementId(data.ViewElementId)) as View : null;
            // Templates cannot be shown, so a template reached through a reused id goes to the
            // fallback too.
            if (view == null || view.IsTemplate)
                view = FindFallbackView(document, data);
            if (view == null)
            {
                TaskDialog.Show("Код вида", "Сохранённый вид не найден, и подходящий вид подобрать не удалось.");
                return false;
            }

            // The view must be active before the transaction so the deferred zoom addresses its
            // window; on failure TryActivateView has already shown a dialog.
            if (!TryActivateView(uiDocument, view, out _))
                return false;

            // Crop, section box and camera share one transaction, so they form a single undo step.
            using (var transaction = new Transaction(document, "Восстановить вид по коду"))
            {
                transaction.Start();
                RestoreCropState(view, data);
                // The camera is applied only when both the code and the resolved view are 3D; a
                // plan fallback ignores it.
                if (data.HasOrientation && view is View3D view3d)
                    view3d.SetOrientation(new ViewOrientation3D(data.Eye, data.Up, data.Forward));
                transaction.Commit();
            }

            // In another model the integer ids would point to unrelated elements, so selection is
            // restored only in the same model, and deleted elements are filtered out first.
            if (sameModel)
                uiDocument.Selection.SetElementIds(data.SelectedElementIds
                    .Select(x => new ElementId(x))
                    .Where(x => document.GetElement(x) != null)
                    .ToList());
            // The zoom waits for the next Idling, after activation and the transaction above.
            DeferredZoomService.Schedule(application, view.Id, data.ZoomCorner1, data.ZoomCorner2);
            return true;
        }

        public static void CaptureCropState(View view, ViewCodeData data)
        {
            // Reading crop properties can throw on unsupported views; the catch marks the crop
            // state unknown so RestoreCropState skips it.
            try
            {
                data.CropBoxActive = view.CropBoxActive;
                data.CropBoxVisible = view.CropBoxVisible;
                if (data.CropBoxActive)
                {
                    // The box is saved only when the crop is active, so an inactive crop leaves
                    // HasCropBox false and restore only sets the flags.
                    data.CropBox = CloneBoundingBox(view.CropBox);
                    data.HasCropBox = data.CropBox != null;
                }

                data.HasCropState = true;
            }
            catch
            {
                data.HasCropState = false;
            }

            var view3d = view as View3D;
            if (view3d == null)
                return;

            try
            {
                data.SectionBoxActive = view3d.IsSectionBoxActive;
                if (data.SectionBoxActive)
                {
                    // Same rule as the crop box: extents are kept only while the section box is
                    // active.
                    data.SectionBox = CloneBoundingBox(view3d.GetSectionBox());
                    data.HasSectionBox = data.SectionBox != null;
                }

                data.HasSectionBoxState = true;
            }
            catch
            {
                data.HasSectionBoxState = false;
            }
        }

        public static void RestoreCropState(View view, ViewCodeData data)
        {
            if (data.HasCropState)
            {
                try
                {
                    // HasCropBox is true only when the crop was active at capture, so the crop is
                    // switched on, given its extents and the document regenerated before the saved
                    // flags are applied.
                    if (data.HasCropBox)
                    {
                        view.CropBoxActive = true;
                        view.CropBox = data.CropBox;
                        view.Document.Regenerate();
                    }

                    // Without a saved box this only restores the on and visibility flags, keeping
                    // the target view's own extents.
                    view.CropBoxActive = data.CropBoxActive;
                    view.CropBoxVisible = data.CropBoxVisible;
                }
                catch
                {
                    // Зум и камера остаются основными: неподдерживаемый вид не должен из-за
                    // crop box отменять всё восстановление.
                }
            }

            var view3d = view as View3D;
            // Needs both a 3D target and a captured state; a 3D code restored into a plan fallback
            // skips this.
            if (view3d != null && data.HasSectionBoxState)
            {
                try
                {
                    // Without a saved box only the active flag is set, so the view keeps the
                    // section box it already had.
                    if (data.HasSectionBox)
                        view3d.SetSectionBox(data.SectionBox);
                    view3d.IsSectionBoxActive = data.SectionBoxActive;
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Builds a new BoundingBoxXYZ and Transform from the source's Min, Max, origin and basis
        /// vectors; a null source gives null, leaving the matching Has flag false.
        /// </summary>
        private static BoundingBoxXYZ CloneBoundingBox(BoundingBoxXYZ source)
        {
            if (source == null)
                return null;

            var basis = source.Transform;
            var transform = Transform.Identity;
            transform.Origin = basis.Origin;
            transform.BasisX = basis.BasisX;
            transform.BasisY = basis.BasisY;
            transform.BasisZ = basis.BasisZ;

            return new BoundingBoxXYZ
            {
                Min = source.Min,
                Max = source.Max,
                Transform = transform
            };
        }

        /// <summary>
        /// Parses the first 36 characters of the project information element's UniqueId as a Guid;
        /// a shorter or unparsable value throws instead of returning a guid.
        /// </summary>
        public static Guid GetDocumentGuid(Document document)
        {
            var uniqueId = document.ProjectInformation.UniqueId;
            if (uniqueId.Length < 36 || !Guid.TryParse(uniqueId.Substring(0, 36), out var guid))
                throw new InvalidOperationException("Не удалось определить идентификатор модели Revit.");

            return guid;
        }

        /// <summary>
        /// Picks a substitute view: 3D codes get a 3D view with the same projection, level codes a
        /// plan of the same view type, anything else null.
        /// </summary>
        public static View FindFallbackView(Document document, ViewCodeData data)
        {
            if (data.HasOrientation || data.ViewType == ViewType.ThreeD)
            {
                // Ordering by a bool descending puts true first, so an isometric code prefers the
                // view named {3D}; for perspective codes the key is always false and collector
                // order decides.
                var existing = new FilteredElementCollector(document)
                    .OfClass(typeof(View3D))
                    .Cast<View3D>()
                    .Where(x => !x.IsTemplate && x.IsPerspective == data.IsPerspective)
                    .OrderByDescending(x => !data.IsPerspective && x.Name == "{3D}")
                    .FirstOrDefault();
                if (existing != null)
                    return existing;

                // With no matching 3D view, one is created from the first three-dimensional view
                // family type.
                var viewType = new FilteredElementCollector(document)
                    .OfClass(typeof(ViewFamilyType))
                    .Cast<ViewFamilyType>()
                    .FirstOrDefault(x => x.ViewFamily == ViewFamily.ThreeDimensional);
                if (viewType == null)
                    return null;

                // Restore calls this before its own transaction starts, so this one does not nest
                // inside it.
                using (var transaction = new Transaction(document, "Создать 3D-вид для кода"))
                {
                    transaction.Start();
                    existing = data.IsPerspective
                        ? View3D.CreatePerspective(document, viewType.Id)
                        : View3D.CreateIsometric(document, viewType.Id);
                    transaction.Commit();
                }

                return existing;
            }

            if (data.HasLevel)
            {
                // Only plans with a level and the same ViewType are considered, so a floor plan
                // code does not land on a ceiling plan.
                var level = new FilteredElementCollector(document)
                    .OfClass(typeof(ViewPlan))
                    .Cast<ViewPlan>()
                    .Where(x => !x.IsTemplate && x.GenLevel != null && x.ViewType == data.ViewType)
                    .ToList();
                var byName = level.FirstOrDefault(x =>
                    string.Equals(x.GenLevel.Name, data.LevelName, StringComparison.OrdinalIgnoreCase));
                if (byName != null)
                    return byName;

                // Otherwise the nearest elevation wins: saved 10 with levels at 0, 8 and 15 gives
                // differences 10, 2 and 5, so the plan at 8; an empty list gives null.
                return level.OrderBy(x => Math.Abs(x.GenLevel.Elevation - data.LevelElevation)).FirstOrDefault();
            }

            return null;
        }

        /// <summary>
        /// Used before capturing: rejects missing or template views and resolves the UIView; a
        /// dialog has already been shown whenever it returns false.
        /// </summary>
        public static bool TryGetActiveView(UIDocument uiDocument, out View view, out UIView uiView)
        {
            view = uiDocument?.ActiveView;
            uiView = null;
            if (view == null || view.IsTemplate)
            {
                TaskDialog.Show("Код вида", "Не удалось определить активный вид.");
                return false;
            }

            return TryActivateView(uiDocument, view, out uiView);
        }

        public static bool TryActivateView(UIDocument uiDocument, View view, out UIView uiView)
        {
            uiView = null;
            try
            {
                // Only a different view is assigned, and the refresh after switching prepares its
                // window for the UIView lookup below.
                if (uiDocument.ActiveView.Id != view.Id)
                {
                    uiDocument.ActiveView = view;
                    uiDocument.RefreshActiveView();
                }
            }
            catch (Exception ex)
            {
                TaskDialog.Show("Код вида", "Не удалось открыть сохранённый вид:\n" + ex.Message);
                return false;
            }

            var activeViewId = view.Id;
            // The window is matched by view id among open UIViews; without it no zoom corners or
            // window rectangle can be read.
            uiView = uiDocument.GetOpenUIViews().FirstOrDefault(x => x.ViewId == activeViewId);
            if (uiView == null)
            {
                TaskDialog.Show("Код вида", "Не удалось получить окно активного вида.");
                return false;
            }

            return true;
        }
    }
}
