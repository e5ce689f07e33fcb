using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace Evdefen.Commands.ProjectCleanup
{
    /// <summary>Что удалить и что Revit может удалить вместе с ним.</summary>
    internal sealed class DeleteItem
    {
        public ElementId Id { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// Ids that may go together with the item (its types, owned annotations). Null allows
        /// nothing beyond the item itself.
        /// </summary>
        public Func<ElementId, bool> AllowedExtra { get; set; }
    }

    internal sealed class CleanupResult
    {
        public int Done { get; set; }
        public int Skipped { get; set; }
        public List<string> Failed { get; } = new List<string>();

        public string Text(string title) =>
            title + ": удалено " + Done + "." +
            (Skipped > 0 ? "\nПропущено без «Заменить на»: " + Skipped + "." : "") +
            (Failed.Count > 0 ? "\nНе удалось (" + Failed.Count + "):\n" + string.Join("\n", Failed.Take(10).Select(x => "• " + x)) : "");
    }

    /// <summary>
    /// Model changes of the cleanup window. Everything runs in one transaction; each item runs in
    /// its own sub-transaction, so a failing item is rolled back alone and the rest is kept.
    /// </summary>
    internal static class CleanupOps
    {
        /// <summary>
        /// Used rows move every use to ReplaceWith and are then deleted; unused rows are just
        /// deleted; used rows without a replacement are skipped.
        /// </summary>
        public static CleanupResult ReplaceAndDelete(Document doc, string txName, List<ReplaceRow> rows)
        {
            var result = new CleanupResult();
            using (var transaction = new Transaction(doc, txName))
            {
                transaction.Start();
                foreach (ReplaceRow row in rows)
                {
                    if (row.Uses > 0 && row.ReplaceWith == null) { result.Skipped++; continue; }
                    Run(doc, result, row.Name, () =>
                    {
                        if (row.Uses > 0)
                            foreach (PatternUse use in row.UseList) use.Apply(doc, row.ReplaceWith.Id);
                        doc.Delete(row.DeleteId);
                        return null;
                    });
                }
                transaction.Commit();
            }
            return result;
        }

        /// <summary>
        /// An item whose deletion takes along anything its AllowedExtra does not accept is rolled
        /// back and reported.
        /// </summary>
        public static CleanupResult Delete(Document doc, string txName, List<DeleteItem> items)
        {
            var result = new CleanupResult();
            using (var transaction = new Transaction(doc, txName))
            {
                transaction.Start();
                foreach (DeleteItem item in items)
                {
                    Run(doc, result, item.Name, () =>
                    {
                        int extra = doc.Delete(item.Id)
                            .Count(id => id != item.Id && !(item.AllowedExtra?.Invoke(id) ?? false));
                        return extra == 0 ? null : "вместе с ним удалилось бы ещё элементов: " + extra;
                    });
                }
                transaction.Commit();
            }
            return result;
        }

        /// <summary>The step returns null on success or the reason to undo it.</summary>
        private static void Run(Document doc, CleanupResult result, string name, Func<string> step)
        {
            using (var sub = new SubTransaction(doc))
            {
                sub.Start();
                string refused;
                try { refused = step(); }
                catch (Exception ex) { refused = ex.Message.Split('\n')[0]; }
                if (refused != null)
                {
                    sub.RollBack();
                    result.Failed.Add(name + ": " + refused);
                    return;
                }
                sub.Commit();
                result.Done++;
            }
        }
    }
}
