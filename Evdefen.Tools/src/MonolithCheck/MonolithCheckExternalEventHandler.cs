/*
 * Queues UI work for the reconciliation window and runs it later inside Execute, in the Revit API
 * context, against the active document. Each Request method only wraps its arguments in a delegate
 * and enqueues it. Execute then drains the queue in FIFO order, including items added while it
 * runs. Recalculation requests first check that the active document is the one the service was
 * built for, then clear the diff graphics before computing. Results go back through the caller's
 * callbacks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using Evdefen.Commands.Collisions;

namespace Evdefen.Commands.MonolithCheck
{
    internal sealed class MonolithCheckExternalEventHandler : IExternalEventHandler
    {
        /// <summary>
        /// Shared between the threads that call the Request methods and Execute, so every access
        /// takes a lock on the queue itself.
        /// </summary>
        private readonly System.Collections.Generic.Queue<Action<UIDocument>> _queue = new System.Collections.Generic.Queue<Action<UIDocument>>();

        private void Enqueue(Action<UIDocument> work)
        {
            lock (_queue)
            {
                _queue.Enqueue(work);
            }
        }

        public void Execute(UIApplication application)
        {
            UIDocument uiDocument = application.ActiveUIDocument;

            while (true)
            {
                Action<UIDocument> work;
                // The lock is held only long enough to dequeue one item, so other threads can keep
                // enqueuing while a work item runs.
                lock (_queue)
                {
                    if (_queue.Count == 0)
                    {
                        break;
                    }
                    work = _queue.Dequeue();
                }

                // With no active document, queued items are still dequeued but discarded, so they
                // are not retried on a later Execute.
                if (uiDocument == null)
                {
                    continue;
                }
                try
                {
                    // A System.OperationCanceledException, such as a cancelled progress run, is
                    // ignored, and that item's completion callback never fires. Any other
                    // exception is logged and shown, and the loop continues with the next item.
                    work(uiDocument);
                }
                catch (OperationCanceledException)
                {
                }
                catch (Exception ex)
                {
                    EvdefenLogger.Error("Сверка АР–КЖ", ex);
                    TaskDialog.Show("Сверка АР–КЖ", ex.Message);
                }
            }
        }

        public string GetName()
        {
            return EvdefenProduct.Name + ": сверка АР–КЖ";
        }

        public void RequestShow(MonolithCheckService service, IEnumerable<MonolithDiscrepancy> rows, MonolithShowMode mode)
        {
            // Rows are copied to a list now, so later changes to the source sequence do not affect
            // what is drawn. A null or empty input queues nothing.
            var list = rows?.ToList();
            if (list == null || list.Count == 0)
            {
                return;
            }
            Enqueue(ui => MonolithPresenter.Show(ui, service, list, mode));
        }

        public void RequestClear()
        {
            Enqueue(ClearGraphics);
        }

        public void RequestRedraw()
        {
            Enqueue(ui => ui.RefreshActiveView());
        }

        public void RequestPick(bool linked, Action<string> completed)
        {
            // completed receives null when the user presses Esc, so callers must handle a null
            // pick.
            Enqueue(ui => completed?.Invoke(Pick(ui, linked)));
        }

        /// <summary>
        /// Returns "linkInstanceId:linkedElementId" for a linked pick, or "0:elementId" for a host
        /// pick. For example, link instance 512 and element 77 give "512:77", and host element 77
        /// gives "0:77".
        /// </summary>
        private static string Pick(UIDocument uiDocument, bool linked)
        {
            try
            {
                if (linked)
                {
                    Reference picked = uiDocument.Selection.PickObject(ObjectType.LinkedElement, "Выберите элемент КЖ в связи (Esc — отмена)");
                    return picked.ElementId.IntegerValue + ":" + picked.LinkedElementId.IntegerValue;
                }
                Reference host = uiDocument.Selection.PickObject(ObjectType.Element, "Выберите элемент АР (Esc — отмена)");
                return "0:" + host.ElementId.IntegerValue;
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                return null;
            }
        }

        public void RequestRefresh(MonolithCheckService service, Action<MonolithCheckResult> completed, bool restore = false)
        {
            // With restore set, exclusions are reset inside the progress run before Run, so
            // restored rows come back in the same pass.
            Recalculate(service, completed, s => MonolithProgressWindow.Run(progress =>
            {
                if (restore)
                {
                    s.ResetExclusions();
                }
                return s.Run(progress);
            }));
        }

        public void RequestFilter(MonolithCheckService service, double thinMm, double smallCm3, Action<MonolithCheckResult> completed)
        {
            Recalculate(service, completed, s => s.Filter(thinMm, smallCm3));
        }

        public void RequestExclude(MonolithCheckService service, IEnumerable<string> keys, IEnumerable<string> types, Action<MonolithCheckResult> completed)
        {
            // The sequences are materialized immediately, so the deferred work does not enumerate
            // caller collections at a later time.
            var keyList = keys.ToList();
            var typeList = types.ToList();
            Recalculate(service, completed, s => s.Exclude(keyList, typeList, null));
        }

        private void Recalculate(MonolithCheckService service, Action<MonolithCheckResult> completed, Func<MonolithCheckService, MonolithCheckResult> work)
        {
            Enqueue(ui =>
            {
                // The exception travels to Execute, which shows its message, so the user sees it
                // only when Execute processes the queue.
                if (service.Document == null || !service.Document.IsValidObject || !service.Document.Equals(ui.Document))
                {
                    throw new InvalidOperationException("Активируйте проект АР, в котором запускалась сверка, и повторите.");
                }
                // Old overlays are removed before recalculation so graphics from the previous
                // result do not stay on screen next to the new rows.
                ClearGraphics(ui);
                completed?.Invoke(work(service));
            });
        }

        private static void ClearGraphics(UIDocument uiDocument)
        {
            MonolithDiffGraphics.Clear();
            uiDocument.RefreshActiveView();
        }
    }
}
