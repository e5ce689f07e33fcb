/*
 * Queues actions from any thread and runs them in request order when Revit invokes Execute on this
 * IExternalEventHandler. Request only enqueues; nothing here raises the event that leads to
 * Execute. One lock guards the queue across Request, Execute and ClearPending.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.UI;

namespace Evdefen.Commands.Collisions
{
    public sealed class RevitExternalEventHandler : IExternalEventHandler
    {
        private readonly object _syncRoot = new object();
        private readonly Queue<Action<UIApplication>> _pendingActions = new Queue<Action<UIApplication>>();

        public void Request(Action<UIApplication> action)
        {
            lock (_syncRoot)
            {
                if (action != null)
                {
                    _pendingActions.Enqueue(action);
                }
            }
        }

        public void Execute(UIApplication application)
        {
            while (true)
            {
                Action<UIApplication> action;
                // The lock covers only the dequeue. An action can therefore call Request without
                // deadlock, and the action it adds runs in this same pass.
                lock (_syncRoot)
                {
                    if (_pendingActions.Count == 0)
                    {
                        break;
                    }
                    action = _pendingActions.Dequeue();
                }

                try
                {
                    action(application);
                }
                catch (Exception ex)
                {
                    // A failing action is logged and the loop moves on to the next one.
                    EvdefenLogger.Error("Ошибка выполнения команды Revit.", ex);
                }
            }
        }

        /// <summary>
        /// Drops queued actions only; an action already dequeued still runs to completion.
        /// </summary>
        public void ClearPending()
        {
            lock (_syncRoot)
            {
                _pendingActions.Clear();
            }
        }

        public string GetName()
        {
            return EvdefenProduct.Name + " Clash Manager External Event";
        }
    }
}
