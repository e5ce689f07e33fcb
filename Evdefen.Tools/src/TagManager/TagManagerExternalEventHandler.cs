/*
 * Runs one queued tag-manager request in Revit's external-event context. The caller sets
 * PendingRequest and raises the event, and Execute takes that request and runs it. Any exception
 * is turned into a result holding only its message, and the result is passed to Completed.
 */
namespace Evdefen.Commands.TagManager
{
    using System;
    using Autodesk.Revit.UI;

    internal sealed class TagManagerExternalEventHandler : IExternalEventHandler
    {
        public TagManagerRequest PendingRequest { get; set; }

        public event Action<TagManagerResult> Completed;

        public void Execute(UIApplication app)
        {
            var request = PendingRequest;
            // The request is cleared before running, so a later raise without a new request does
            // not repeat this one.
            PendingRequest = null;

            TagManagerResult result;
            try
            {
                result = TagManagerService.Execute(app, request);
            }
            catch (Exception ex)
            {
                result = new TagManagerResult { Message = "Ошибка: " + ex.Message };
            }

            Completed?.Invoke(result);
        }

        public string GetName()
        {
            return "Evdefen Tag Manager";
        }
    }
}
