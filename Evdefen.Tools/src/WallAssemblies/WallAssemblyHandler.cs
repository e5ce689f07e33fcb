/*
 * Carries out requests from a window inside Revit's API context, through an external event
 * handler: a refresh, a split of selected cores, or a change of selection. The request methods
 * only set private fields. Execute then runs one pending request, in the order refresh, split,
 * selection, and clears it before doing the work. A refresh records the document key and the
 * active view id. Split and selection first check that this same document and view are still
 * active. Any exception goes to the window's ShowError.
 */
#nullable disable

using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using Microsoft.Win32;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace Evdefen.Commands.WallAssemblies
{
    /// <summary>
    /// Holds one core's split plan: Parts is the number of compositions, and Descriptions gives one
    /// dominant label per composition.
    /// </summary>
    internal sealed class WallCoreSplitPlan
    {
        public int CoreId { get; set; }
        public List<double> Bounds { get; set; } = new();
        public List<Dictionary<string, double>> Compositions { get; set; } = new();
        public int Parts => Compositions.Count;
        public List<string> Descriptions => Compositions.Select(Dominant).ToList();

        /// <summary>
        /// Picks the key with the largest area, with ties going to the lower ordinal key, so
        /// {"B":2,"A":2} gives "A". A null or empty map gives the fallback label.
        /// </summary>
        public static string Dominant(Dictionary<string, double> areas)
        {
            return areas == null || areas.Count == 0
                ? "только основа"
                : areas.OrderByDescending(p => p.Value).ThenBy(p => p.Key, StringComparer.Ordinal).First().Key;
        }

        /// <summary>
        /// Sums areas key by key into a new dictionary, leaving both inputs unchanged; {a:1} and
        /// {a:2,b:3} give {a:3,b:3}.
        /// </summary>
        public static Dictionary<string, double> Merge(
            Dictionary<string, double> first,
            Dictionary<string, double> second)
        {
            var result = new Dictionary<string, double>(first);
            foreach (var kvp in second)
                result[kvp.Key] = (result.TryGetValue(kvp.Key, out var value) ? value : 0) + kvp.Value;
            return result;
        }
    }

    internal sealed class WallAssemblyResult
    {
        public string ViewName { get; set; }
        public int WallCount { get; set; }
        public int UnsupportedCount { get; set; }
        public int CoreTypeCount { get; set; }
        public int CoreWallCount { get; set; }
        public List<WallAssemblyRow> Groups { get; set; } = new();
        public List<WallAssemblyRow> Singles { get; set; } = new();
        public Dictionary<int, WallCoreSplitPlan> SplitPlans { get; set; } = new();
    }

    internal sealed class WallAssemblyHandler : IExternalEventHandler
    {
        private readonly WallAssemblyWindow _window;
        private bool _refresh;
        private List<ElementId> _selection;
        private List<int> _splitCores;
        private string _splitParameter;
        private string _sourceDocumentKey;
        private int _sourceViewId;

        public WallAssemblyHandler(WallAssemblyWindow window) => _window = window;
        /// <summary>
        /// Clears any pending selection or split, so only the refresh runs next.
        /// </summary>
        public void RequestRefresh() { _refresh = true; _selection = null; _splitCores = null; }
        /// <summary>
        /// Clears the refresh and selection flags, so Execute takes the split branch next.
        /// </summary>
        public void RequestSplit(IEnumerable<int> coreIds, string parameterName)
        {
            _splitCores = coreIds.ToList();
            _splitParameter = parameterName;
            _refresh = false;
            _selection = null;
        }
        /// <summary>
        /// Leaves _splitCores alone, so a split that is still pending runs before this selection.
        /// </summary>
        public void RequestSelection(IEnumerable<ElementId> ids) { _selection = ids.ToList(); _refresh = false; }
        public string GetName() { return EvdefenProduct.Name + ": группы слоёв стен на активном виде"; }

        public void Execute(UIApplication app)
        {
            try
            {
                var uiDoc = app.ActiveUIDocument ?? throw new InvalidOperationException("Нет активного проекта.");
                if (_refresh)
                {
                    // Cleared first, so a failing Find does not rerun on the next raise.
                    _refresh = false;
                    _sourceDocumentKey = DocumentKey(uiDoc.Document);
                    _sourceViewId = uiDoc.ActiveView.Id.IntegerValue;
                    _window.ShowResult(WallAssemblyFinder.Find(uiDoc.Document, uiDoc.ActiveView));
                }
                else if (_splitCores != null)
                {
                    // Taken and cleared before validation, so a split rejected for a changed view
                    // does not stay pending.
                    var cores = _splitCores; _splitCores = null;
                    ValidateViewContext(uiDoc);
                    var report = WallCoreSplitter.Split(uiDoc.Document, uiDoc.ActiveView, cores, _splitParameter);
                    // Searches again after the split, so the window shows the new groups before
                    // the report.
                    _window.ShowResult(WallAssemblyFinder.Find(uiDoc.Document, uiDoc.ActiveView));
                    _window.ShowSplitReport(report);
                }
                else if (_selection != null)
                {
                    var ids = _selection; _selection = null;
                    ValidateViewContext(uiDoc);
                    // Skips ids whose elements no longer exist in the document.
                    uiDoc.Selection.SetElementIds(ids.Where(id => uiDoc.Document.GetElement(id) != null).ToList());
                }
            }
            catch (Exception ex) { _window.ShowError(ex.Message); }
        }

        private void ValidateViewContext(UIDocument uiDoc)
        {
            // With no earlier refresh, the stored key is null while a computed key never is, so
            // the check throws until the user refreshes.
            if (!string.Equals(DocumentKey(uiDoc.Document), _sourceDocumentKey, StringComparison.OrdinalIgnoreCase)
                || uiDoc.ActiveView.Id.IntegerValue != _sourceViewId)
                throw new InvalidOperationException("Документ или вид изменился. Нажмите «Обновить».");
        }

        /// <summary>
        /// Joins the project information id, the path and the title with "|". A lookup that throws
        /// leaves null, and null joins as empty text, so an unsaved file gives "id||Title".
        /// </summary>
        private static string DocumentKey(Document document)
        {
            string projectId = null;
            string path = null;
            try { projectId = document.ProjectInformation?.UniqueId; } catch { }
            try { path = document.PathName; } catch { }
            return projectId + "|" + path + "|" + document.Title;
        }
    }
}
