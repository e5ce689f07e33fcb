/*
 * Records the comment history of each clash, maps loaded clash items to their report, key and
 * group, and runs the Revit-side isolate and group-crop actions. Click handlers run on the UI
 * thread and do not touch the model. They capture the selected clash and pass a closure through
 * QueueRevitAction to the external event handler. ExecuteIsolate and ExecuteGroupCrop then rebuild
 * the document map and resolve report element ids into live elements, choosing a link instance
 * when a linked model is placed more than once. Activity lists are cached per report path in
 * _activityCache, and _activities points at one of those cached lists, so adding and showing
 * comments work on the same list.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.UI;

namespace Evdefen.Commands.Collisions.Views.Pages
{
    /// <summary>
    /// Interaction logic for ClashPage.xaml
    /// </summary>
    public partial class ClashPage : UserControl, IDisposable
    {
        /// <summary>
        /// Blank or whitespace names are skipped and the rest are stored trimmed. Whether " Name"
        /// and "Name" count as one entry depends on the comparer of the set passed in.
        /// </summary>
        private static void AddProjectUser(ISet<string> users, string user)
        {
            if (!string.IsNullOrWhiteSpace(user))
            {
                users.Add(user.Trim());
            }
        }

        /// <summary>
        /// Revit API calls that change the model must run in the external event's context, so the
        /// action is handed to the handler first and the event is raised afterwards. Any result
        /// other than Accepted or Pending means the action will not run. In that case the stored
        /// action is cleared so it cannot fire on a later raise, and the refusal is logged. The
        /// request result is returned to the caller.
        /// </summary>
        private ExternalEventRequest QueueRevitAction(Action<UIApplication> action)
        {
            _externalEventHandler.Request(action);
            var request = _externalEvent.Raise();
            if (request != ExternalEventRequest.Accepted && request != ExternalEventRequest.Pending)
            {
                _externalEventHandler.ClearPending();
                EvdefenLogger.Error("Revit отклонил внешнюю команду.", new InvalidOperationException(request.ToString()));
            }
            return request;
        }
        private void OnAddCommentClick(object sender, RoutedEventArgs e)
        {
            AddComment();
        }

        /// <summary>
        /// Only the Return key submits. Every other key falls through to the TextBox unchanged.
        /// </summary>
        private void OnCommentBoxKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Return)
            {
                return;
            }

            AddComment();
            // Marking the routed event handled stops later handlers from also processing this
            // Return press.
            e.Handled = true;
        }

        /// <summary>
        /// Nothing happens without a selected clash and non-blank text. The order matters: the
        /// activity is appended to the in-memory list first, then the save is queued, so the saved
        /// list already contains the new comment before the box is cleared and the list redrawn.
        /// </summary>
        private void AddComment()
        {
            var text = CommentBox.Text?.Trim();
            if (_selectedClash == null || string.IsNullOrWhiteSpace(text))
                return;

            AddActivity(_selectedClash, ClashActivityType.Comment, text);
            SaveActivities();
            NotifyDashboardOnly();
            CommentBox.Clear();
            ShowActivities(_selectedClash);
            // Focus goes back to the clash list after posting, so keyboard navigation of clashes
            // continues from there.
            CollisionsList.Focus();
            Keyboard.Focus(CollisionsList);
        }

        /// <summary>
        /// A clash without a key, or without a report path from either the index or
        /// _currentReportPath, is dropped silently and no activity is created. The author is the
        /// Revit user name and the machine name joined with " — ", for example "user — PC01".
        /// </summary>
        private void AddActivity(ClashItem clash, ClashActivityType type, string text)
        {
            var key = GetClashKey(clash);
            if (string.IsNullOrWhiteSpace(key)) return;

            var activity = new ClashActivity
            {
                ClashKey = key,
                Type = type,
                CreatedAt = DateTime.Now,
                Author = _revitUserName + " — " + Environment.MachineName,
                Text = text
            };
            var owningReportPath = FindOwningReportPath(clash) ?? _currentReportPath;
            if (string.IsNullOrWhiteSpace(owningReportPath))
            {
                return;
            }

            // Passing true loads the report's history from disk if it is not cached yet, so the
            // new entry is appended to the full existing list and does not replace it.
            var reportActivities = GetActivitiesForReport(owningReportPath, true);
            reportActivities.Add(activity);
            // The activity is also appended to every other cached report list. The ReferenceEquals
            // check keeps it from being added twice to the owning list.
            foreach (var cached in _activityCache.Values.Where(cached => !ReferenceEquals(cached, reportActivities)))
            {
                cached.Add(activity);
            }
            // After the add, the current list and the save path switch to the owning report, even
            // if another report was active before.
            _activities = reportActivities;
            _activityFilePath = ClashActivityStorage.GetDataFilePath(owningReportPath);
            _availableActivityCache = null;
        }

        /// <summary>
        /// The three maps are keyed by the same ClashItem instances and are always cleared
        /// together, so they never describe different sets of items.
        /// </summary>
        private void ClearClashIndexes()
        {
            _reportPathByClash.Clear();
            _clashKeyByItem.Clear();
            _groupByClash.Clear();
        }

        /// <summary>
        /// Walks report path, then tests, then groups, then items, and fills all three maps for
        /// every item. Null test, group or item collections are treated as empty. If the same item
        /// instance appears under two reports, the later entry in _loadedReportTests wins.
        /// </summary>
        private void RebuildClashIndexes()
        {
            ClearClashIndexes();
            foreach (var reportEntry in _loadedReportTests)
            {
                foreach (var test in reportEntry.Value ?? Enumerable.Empty<ClashTest>())
                {
                    foreach (var group in test.Groups ?? Enumerable.Empty<ClashGroup>())
                    {
                        foreach (var clash in group.Items ?? Enumerable.Empty<ClashItem>())
                        {
                            _reportPathByClash[clash] = reportEntry.Key;
                            _clashKeyByItem[clash] = ClashStatusStorage.GetKey(test, group, clash);
                            _groupByClash[clash] = group;
                        }
                    }
                }
            }
        }

        private void SynchronizeLoadedCopies(IEnumerable<ClashItem> changed,
                                             ClashStatus? status,
                                             string department)
        {
            // Keys are compared ordinally and blank keys are removed, so a changed list with no
            // resolvable key exits early.
            var changedKeys = new HashSet<string>((changed ?? Enumerable.Empty<ClashItem>())
                .Select(GetClashKey)
                .Where(key => !string.IsNullOrWhiteSpace(key)), StringComparer.Ordinal);
            if (changedKeys.Count == 0) return;

            // The flag stays set only while the loaded copies are written, and the finally block
            // clears it even if a property setter throws.
            _isLoadingStatuses = true;
            try
            {
                // Every indexed item whose key matches is updated, including separate instances
                // from other reports that share the same key. A null status leaves Status alone. A
                // null department leaves AssignedDepartment alone, while an empty string still
                // overwrites it.
                foreach (var item in _clashKeyByItem)
                {
                    if (!changedKeys.Contains(item.Value)) continue;
                    if (status.HasValue) item.Key.Status = status.Value;
                    if (department != null) item.Key.AssignedDepartment = department;
                }
            }
            finally
            {
                _isLoadingStatuses = false;
            }
        }

        /// <summary>
        /// The cached key from the indexes is returned first. On a miss, only the current _tests
        /// are searched. The first group that contains the clash supplies the key, and the result
        /// is written back into the indexes. Returns null if the clash is in no current group.
        /// </summary>
        private string GetClashKey(ClashItem clash)
        {
            if (clash == null)
                return null;

            string cachedKey;
            if (_clashKeyByItem.TryGetValue(clash, out cachedKey))
            {
                return cachedKey;
            }

            foreach (var test in _tests ?? Enumerable.Empty<ClashTest>())
            {
                foreach (var group in test.Groups ?? Enumerable.Empty<ClashGroup>())
                {
                    if (!group.Items.Contains(clash))
                    {
                        continue;
                    }

                    cachedKey = ClashStatusStorage.GetKey(test, group, clash);
                    _clashKeyByItem[clash] = cachedKey;
                    _groupByClash[clash] = group;
                    // The report path is recorded only when a current report is set, so
                    // FindOwningReportPath can still return null for an item keyed here.
                    if (!string.IsNullOrWhiteSpace(_currentReportPath))
                    {
                        _reportPathByClash[clash] = _currentReportPath;
                    }
                    return cachedKey;
                }
            }

            return null;
        }

        /// <summary>
        /// A blank path gets a fresh uncached list. Otherwise the cached list instance is returned,
        /// so callers that add to it change the cache directly.
        /// </summary>
        private List<ClashActivity> GetActivitiesForReport(string reportPath, bool loadIfMissing)
        {
            if (string.IsNullOrWhiteSpace(reportPath))
            {
                return new List<ClashActivity>();
            }

            List<ClashActivity> activities;
            if (_activityCache.TryGetValue(reportPath, out activities))
            {
                return activities;
            }

            activities = new List<ClashActivity>();
            if (loadIfMissing)
            {
                try
                {
                    // If the file cannot be read, the error is logged and an empty list is cached.
                    // Later calls for the same path then return that empty list and do not retry
                    // the read.
                    activities = ClashActivityStorage.Load(ClashActivityStorage.GetDataFilePath(reportPath));
                }
                catch (Exception ex)
                {
                    EvdefenLogger.Error("Не удалось прочитать историю отчёта: " + reportPath, ex);
                }
            }
            // With loadIfMissing false, an empty list is cached as well, and later calls return it
            // even when they ask for a load.
            _activityCache[reportPath] = activities;
            return activities;
        }

        /// <summary>
        /// Returns null for a null clash or for a clash that is not in _reportPathByClash.
        /// </summary>
        private string FindOwningReportPath(ClashItem clash)
        {
            string reportPath;
            return clash != null && _reportPathByClash.TryGetValue(clash, out reportPath)
                ? reportPath
                : null;
        }

        /// <summary>
        /// If the clash has no indexed report, both the current list and the file path are left
        /// unchanged.
        /// </summary>
        private void ActivateActivityStorage(ClashItem clash)
        {
            var owningReportPath = FindOwningReportPath(clash);
            if (string.IsNullOrWhiteSpace(owningReportPath))
            {
                return;
            }

            _activityFilePath = ClashActivityStorage.GetDataFilePath(owningReportPath);
            _activities = GetActivitiesForReport(owningReportPath, true);
        }
        /// <summary>
        /// Without an owning report, the previous _activities list is reused. The list shows only
        /// entries whose key matches the clash, ignoring case, with the newest first. A clash
        /// without a key clears the list.
        /// </summary>
        private void ShowActivities(ClashItem clash)
        {
            var key = GetClashKey(clash);
            var owningReportPath = FindOwningReportPath(clash);
            var currentActivities = string.IsNullOrWhiteSpace(owningReportPath)
                ? _activities
                : GetActivitiesForReport(owningReportPath, true);
            _activities = currentActivities;
            if (!string.IsNullOrWhiteSpace(owningReportPath))
            {
                _activityFilePath = ClashActivityStorage.GetDataFilePath(owningReportPath);
            }

            ActivityList.ItemsSource = string.IsNullOrWhiteSpace(key) ? null :
                currentActivities
                    .Where(activity => string.Equals(activity.ClashKey, key, StringComparison.OrdinalIgnoreCase))
                    .OrderByDescending(activity => activity.CreatedAt)
                    .ToList();
        }
        /// <summary>
        /// Only the currently selected clash is passed to the save queue, so callers must add the
        /// activity to that clash's report before calling this.
        /// </summary>
        private void SaveActivities()
        {
            if (_selectedClash == null)
            {
                return;
            }

            QueueActivitySave(new[] { _selectedClash });
        }
        /// <summary>
        /// Unknown enum values fall back to their enum name, so new statuses still display.
        /// </summary>
        private static string GetStatusText(ClashStatus status)
        {
            switch (status)
            {
                case ClashStatus.Active: return "Активно";
                case ClashStatus.Checked: return "Проанализировано";
                case ClashStatus.Approved: return "Подтверждено";
                case ClashStatus.Fixed: return "Исправлено";
                default: return status.ToString();
            }
        }

        /// <summary>
        /// The previous image is cleared first, so a missing path, a missing file or a decoding
        /// failure leaves the control empty and does not show the previous clash's picture.
        /// </summary>
        private void ShowImage(string imagePath)
        {
            ClashImage.Source = null;
            if (string.IsNullOrWhiteSpace(imagePath))
                return;
            if (!File.Exists(imagePath))
                return;

            try
            {
                var image = new BitmapImage();
                image.BeginInit();
                // OnLoad reads the whole file during EndInit, so the file is not kept open.
                // IgnoreImageCache makes the image reload from disk even when the same path was
                // shown before.
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
                image.UriSource = new Uri(imagePath, UriKind.Absolute);
                image.EndInit();
                // Freezing makes the bitmap immutable and usable from other threads.
                image.Freeze();
                ClashImage.Source = image;
            }
            catch
            {
                ClashImage.Source = null;
            }
        }

        /// <summary>
        /// The base size has a floor of 200×150, and the zoomed size is capped at 1000×700. For
        /// example, with an actual size of 300×120 and factor 2, the popup image is 600 wide and
        /// max(120,150)·2 = 300 high.
        /// </summary>
        private void OnClashImageMouseEnter(object sender, MouseEventArgs e)
        {
            if (!_settings.ImageZoomEnabled || ClashImage.Source == null)
                return;

            double zoomFactor = _settings.ImageZoomFactor;
            double originalWidth = Math.Max(ClashImage.ActualWidth, 200);
            double originalHeight = Math.Max(ClashImage.ActualHeight, 150);

            ZoomedClashImage.Source = ClashImage.Source;
            ZoomedClashImage.Width = Math.Min(originalWidth * zoomFactor, 1000);
            ZoomedClashImage.Height = Math.Min(originalHeight * zoomFactor, 700);
            ImageZoomPopup.IsOpen = true;
        }
        /// <summary>
        /// The source is released when the pointer leaves, so the popup does not keep a reference
        /// to the bitmap.
        /// </summary>
        private void OnClashImageMouseLeave(object sender, MouseEventArgs e)
        {
            ImageZoomPopup.IsOpen = false;
            ZoomedClashImage.Source = null;
        }

        #region Revit dispatch + documents

        /// <summary>
        /// Rebuilt on every Revit action, so it reflects documents opened or closed since the last
        /// one. All open documents are added before any linked documents, and AddDocument keeps the
        /// first entry for a name, so an open document wins over a linked copy with the same title.
        /// </summary>
        private void BuildDocumentDictionary()
        {
            _documents.Clear();
            _linkInstances.Clear();

            foreach (var doc in _uiApp.Application.Documents.Cast<Document>())
                AddDocument(doc);
            foreach (var doc in _uiApp.Application.Documents.Cast<Document>())
                AddLinkedDocuments(doc);

            var activeDocument = _uiApp.ActiveUIDocument?.Document;
            if (activeDocument == null) return;

            // Only the active document's link instances are collected, grouped by the linked
            // document they load. Unloaded links, which return no document, are skipped.
            foreach (RevitLinkInstance instance in new FilteredElementCollector(activeDocument)
                .OfClass(typeof(RevitLinkInstance))
                .Cast<RevitLinkInstance>())
            {
                var linkedDocument = instance.GetLinkDocument();
                if (linkedDocument == null) continue;

                List<RevitLinkInstance> instances;
                if (!_linkInstances.TryGetValue(linkedDocument, out instances))
                {
                    instances = new List<RevitLinkInstance>();
                    _linkInstances.Add(linkedDocument, instances);
                }
                instances.Add(instance);
            }
        }

        /// <summary>
        /// Any exception while collecting one document's links is swallowed, so the remaining
        /// documents are still processed.
        /// </summary>
        private void AddLinkedDocuments(Document doc)
        {
            try
            {
                foreach (RevitLinkInstance instance in new FilteredElementCollector(doc)
                    .OfClass(typeof(RevitLinkInstance))
                    .Cast<RevitLinkInstance>())
                {
                    AddDocument(instance.GetLinkDocument());
                }
            }
            catch { }
        }

        /// <summary>
        /// Keyed by the title without extension. Duplicate titles keep the first document added.
        /// </summary>
        private void AddDocument(Document doc)
        {
            if (doc == null) return;

            string file = Path.GetFileNameWithoutExtension(doc.Title);
            if (!_documents.ContainsKey(file))
                _documents.Add(file, doc);
        }

        /// <summary>
        /// Matching runs in three stages: exact title, then normalized title, then substring
        /// containment in either direction. A stage that matches several distinct documents falls
        /// through to the next one, and the last stage returns null unless exactly one document
        /// matches.
        /// </summary>
        private Document FindDocument(string modelName)
        {
            if (string.IsNullOrWhiteSpace(modelName))
                return null;
            string file = Path.GetFileNameWithoutExtension(modelName);
            Document exact;
            if (_documents.TryGetValue(file, out exact))
                return exact;
            var normalizedFile = NormalizeModelKey(file);
            var semanticExact = _documents
                .Where(pair => string.Equals(NormalizeModelKey(pair.Key), normalizedFile, StringComparison.OrdinalIgnoreCase))
                .Select(pair => pair.Value)
                .Distinct()
                .ToList();
            if (semanticExact.Count == 1) return semanticExact[0];
            var partialMatches = _documents
                .Where(pair =>
                    pair.Key.IndexOf(file, StringComparison.OrdinalIgnoreCase) >= 0 ||
                    file.IndexOf(pair.Key, StringComparison.OrdinalIgnoreCase) >= 0)
                .Select(pair => pair.Value)
                .Distinct()
                .ToList();
            return partialMatches.Count == 1 ? partialMatches[0] : null;
        }

        /// <summary>
        /// For example, "Tower-AR_R23.rvt" becomes "Tower-AR" once the extension and the trailing
        /// _R23 are removed. Runs of underscores, hyphens and spaces then become a single
        /// underscore, which gives "Tower_AR". Suffixes such as _2024, _REVIT22 and _R2023 are
        /// removed the same way.
        /// </summary>
        private static string NormalizeModelKey(string value)
        {
            var withoutExtension = Path.GetFileNameWithoutExtension(value ?? "").Trim();
            var withoutRevitVersion = Regex.Replace(
                withoutExtension,
                @"_(?:R|REVIT)?(?:\d{2}|\d{4})$",
                "",
                RegexOptions.IgnoreCase);
            return Regex.Replace(withoutRevitVersion, @"[_\-\s]+", "_").Trim('_');
        }

        /// <summary>
        /// Returns null if the model or the element id cannot be resolved in the open documents. A
        /// link instance is attached only when the document was found among the active document's
        /// links.
        /// </summary>
        private LocatedElement FindElement(ClashElement clashElement, ClashItem clash)
        {
            if (clashElement == null) return null;

            Document document = FindDocument(clashElement.ModelName);
            if (document == null) return null;

            var element = document.GetElement(new ElementId(clashElement.ElementId));
            if (element == null) return null;

            RevitLinkInstance linkInstance = null;
            List<RevitLinkInstance> instances;
            if (_linkInstances.TryGetValue(document, out instances) && instances.Count > 0)
                linkInstance = SelectLinkInstance(element, instances, clash);

            return new LocatedElement { Element = element, LinkInstance = linkInstance };
        }

        /// <summary>
        /// The result can hold zero, one or two elements, in the order Element1 then Element2.
        /// Unresolved elements are left out.
        /// </summary>
        private List<LocatedElement> GetSelectedElements(ClashItem clash)
        {
            var result = new List<LocatedElement>();
            if (clash == null) return result;
            AddElement(result, clash.Element1, clash);
            AddElement(result, clash.Element2, clash);
            return result;
        }

        private void AddElement(ICollection<LocatedElement> elements, ClashElement clashElement, ClashItem clash = null)
        {
            var located = FindElement(clashElement, clash);
            if (located != null)
                elements.Add(located);
        }

        /// <summary>
        /// A single instance, a missing clash or a clash without a point takes the first instance.
        /// Otherwise it returns the first instance whose element bounds, taken through that
        /// placement, let ResolveClashPoint succeed. If none does, it logs the ambiguity and falls
        /// back to the first instance.
        /// </summary>
        private RevitLinkInstance SelectLinkInstance(Element element, IList<RevitLinkInstance> instances, ClashItem clash)
        {
            if (instances.Count == 1 || clash == null || !clash.HasClashPoint)
                return instances[0];
            foreach (var instance in instances)
            {
                var located = new LocatedElement { Element = element, LinkInstance = instance };
                var elementBounds = GetElementBounds(located);
                if (elementBounds != null && ResolveClashPoint(clash, elementBounds) != null)
                    return instance;
            }
            EvdefenLogger.Info("Для связанной модели найдено несколько экземпляров; точка коллизии не позволила однозначно выбрать размещение.");
            return instances[0];
        }

        #endregion

        #region Scripts

        /// <summary>
        /// A missing discipline leaves its line empty, and the final Where removes that line, while
        /// the other fields print "—" when empty. Element ids that are null or not positive are
        /// omitted. Model names are de-duplicated ignoring case.
        /// </summary>
        private async void OnCopyClashCardClick(object sender, RoutedEventArgs e)
        {
            if (_selectedClash == null)
                return;

            var clash = _selectedClash;
            var firstDiscipline = ExtractSectionForCard(clash.Element1?.ModelName);
            var secondDiscipline = ExtractSectionForCard(clash.Element2?.ModelName);
            var disciplines = string.Join(" × ",
                new[] { firstDiscipline, secondDiscipline }
                    .Where(value => !string.IsNullOrWhiteSpace(value)));
            var elementIds = string.Join("; ", new[]
            {
                clash.Element1?.ElementId,
                clash.Element2?.ElementId
            }
            .Where(value => value.HasValue && value.Value > 0)
            .Select(value => value.Value.ToString()));
            var models = string.Join("; ", new[]
            {
                clash.Element1?.ModelName,
                clash.Element2?.ModelName
            }
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .Distinct(StringComparer.OrdinalIgnoreCase));
            var department = string.IsNullOrWhiteSpace(clash.AssignedDepartment)
                ? "Не назначено"
                : clash.AssignedDepartment;
            var card = string.Join(Environment.NewLine, new[]
            {
                clash.Name + " · " + GetStatusText(clash.Status),
                disciplines,
                "Модель: " + (string.IsNullOrWhiteSpace(models) ? "—" : models),
                "Элементы: " + (string.IsNullOrWhiteSpace(elementIds) ? "—" : elementIds),
                "Ось: " + (string.IsNullOrWhiteSpace(clash.GridLocation) ? "—" : clash.GridLocation),
                "Назначено: " + department
            }.Where(line => !string.IsNullOrWhiteSpace(line)));

            // The button shows a copied state for 1.4 seconds and is then restored. The restore is
            // skipped if the page has been disposed during the delay.
            Clipboard.SetText(card);
            CopyClashCardButton.Content = "Скопировано ✓";
            CopyClashCardButton.IsEnabled = false;
            await Task.Delay(1400);
            if (_disposed)
            {
                return;
            }

            CopyClashCardButton.Content = "Копировать";
            CopyClashCardButton.IsEnabled = true;
        }

        /// <summary>
        /// Tokens of Latin or Cyrillic capitals followed by optional digits are taken from the
        /// uppercased name, and the last one in the known list wins. For example,
        /// "ПРОЕКТ_ОВ2_КР.rvt" gives "КР". With no known token, the file name without extension is
        /// returned.
        /// </summary>
        private static string ExtractSectionForCard(string modelName)
        {
            if (string.IsNullOrWhiteSpace(modelName))
                return "";

            var known = new[] { "АР", "КР", "КЖ", "КМ", "ОВ", "ОВ1", "ОВ2", "ВК",
                "ЭОМ", "СС", "АПТ", "АУПТ", "ТХ", "ГП", "НВК", "ТС" };
            return Regex.Matches(modelName.ToUpperInvariant(), @"[А-ЯЁA-Z]+[0-9]*")
                .Cast<Match>()
                .Select(match => match.Value)
                .LastOrDefault(value => known.Contains(value))
                ?? Path.GetFileNameWithoutExtension(modelName);
        }

        /// <summary>
        /// The clash is copied to a local so the queued action uses the clash selected at click
        /// time, even if the selection changes before Revit runs it.
        /// </summary>
        private void OnIsolateClick(object sender, RoutedEventArgs e)
        {
            if (_selectedClash == null)
                return;

            var clash = _selectedClash;
            QueueRevitAction(application => ExecuteIsolate(clash));
        }

        /// <summary>
        /// Проект (Document) нужен только для перехода к элементам: отчёты
        /// загружаются и без него. Если проекта нет — объясняем пользователю
        /// понятным сообщением, а не показываем ошибку Revit.
        /// </summary>
        private bool RequireOpenProject()
        {
            if (_uiApp.ActiveUIDocument?.Document != null)
                return true;

            MessageBox.Show("Откройте проект Revit, чтобы перейти к элементам коллизии.\n\n" +
                            "Отчёты, статусы и комментарии можно смотреть и без проекта.",
                            "Менеджер коллизий", MessageBoxButton.OK, MessageBoxImage.Information);
            return false;
        }

        /// <summary>
        /// BuildDocumentDictionary runs before the lookup so that documents opened since the last
        /// action are found. The timer splits the log into lookup, transaction and zoom phases.
        /// </summary>
        private void ExecuteIsolate(ClashItem clash)
        {
            if (!RequireOpenProject()) return;

            var totalTimer = Stopwatch.StartNew();
            BuildDocumentDictionary();
            var elements = GetSelectedElements(clash);
            var lookupMilliseconds = totalTimer.ElapsedMilliseconds;
            if (elements.Count == 0)
            {
                MessageBox.Show("Не удалось найти элементы в открытых моделях.");
                return;
            }

            try
            {
                var view = _uiApp.ActiveUIDocument.ActiveView;
                // Entries with the same id integer value collapse to the first one, so the isolate
                // call receives each id only once.
                var visibleIds = elements
                    .Select(element => element.VisibleElementId)
                    .GroupBy(id => id.IntegerValue)
                    .Select(group => group.First())
                    .ToList();
                long transactionMilliseconds, zoomMilliseconds;
                using (var transaction = new Transaction(_uiApp.ActiveUIDocument.Document,
                                                         EvdefenProduct.Name + ": изоляция коллизии"))
                {
                    transaction.Start();
                    // An existing temporary hide or isolate is turned off inside the same
                    // transaction before the new isolation is applied.
                    if (view.IsTemporaryHideIsolateActive())
                        view.DisableTemporaryViewMode(TemporaryViewMode.TemporaryHideIsolate);

                    view.IsolateElementsTemporary(visibleIds);
                    transaction.Commit();
                }
                transactionMilliseconds = totalTimer.ElapsedMilliseconds;
                // Zooming runs after the commit, outside the transaction.
                ZoomCurrentViewToElements(_uiApp.ActiveUIDocument, view, elements);
                zoomMilliseconds = totalTimer.ElapsedMilliseconds;
                EvdefenLogger.Info($"Изоляция «{clash.Name}»: элементы={lookupMilliseconds} мс; " +
                                 $"транзакция={transactionMilliseconds - lookupMilliseconds} мс; " +
                                 $"наведение камеры={zoomMilliseconds - transactionMilliseconds} мс; " +
                                 $"всего={zoomMilliseconds} мс.");
            }
            catch (Exception ex)
            {
                EvdefenLogger.Error("Ошибка временной изоляции элементов.", ex);
                MessageBox.Show(ex.Message, "Ошибка изоляции", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void OnCropClick(object sender, RoutedEventArgs e)
        {
            if (_selectedClash == null)
                return;

            var clash = _selectedClash;
            QueueRevitAction(application => ExecuteCrop(clash));
        }

        /// <summary>
        /// The group comes from _groupByClash, so a clash that has not been indexed or keyed yet
        /// does nothing. The group reference is captured at click time for the queued action.
        /// </summary>
        private void OnCropGroupClick(object sender, RoutedEventArgs e)
        {
            if (_selectedClash == null)
                return;
            ClashGroup cachedGroup;
            var group = _groupByClash.TryGetValue(_selectedClash, out cachedGroup) ? cachedGroup : null;
            if (group == null || group.Items.Count == 0)
                return;

            QueueRevitAction(application => ExecuteGroupCrop(group));
        }
        private void ExecuteGroupCrop(ClashGroup group)
        {
            if (!RequireOpenProject()) return;

            BuildDocumentDictionary();
            // Both elements of every clash are resolved. Elements are de-duplicated by document
            // and id, so an element shared by several clashes counts once in the combined bounds.
            var uniqueElements = group.Items
                .SelectMany(GetSelectedElements)
                .GroupBy(element => new { element.Element.Document, Id = element.Element.Id.IntegerValue })
                .Select(items => items.First())
                .ToList();
            if (uniqueElements.Count == 0)
            {
                MessageBox.Show("Не удалось найти элементы группы в открытых моделях.");
                return;
            }

            try
            {
                // The combined bounds are enlarged by CropScaleFactor. Missing bounds and a failed
                // scaling are reported with the same message.
                var bounds = GetCombinedElementBounds(uniqueElements);
                var sectionBox = bounds == null ? null
                    : CreateScaledSectionBox(bounds, _settings.CropScaleFactor);
                if (sectionBox == null)
                {
                    MessageBox.Show("Не удалось получить общую геометрию элементов группы.");
                    return;
                }

                var uiDocument = _uiApp.ActiveUIDocument;
                var document = uiDocument.Document;
                View3D view3D;
                using (var transaction = new Transaction(document, EvdefenProduct.Name + ": 3D-обрезка группы коллизий"))
                {
                    transaction.Start();
                    // The view is fetched or created, and its section box set, inside the
                    // transaction, since both change the document.
                    view3D = GetOrCreateClashView(document, _revitUserName);
                    view3D.IsSectionBoxActive = true;
                    view3D.SetSectionBox(sectionBox);
                    OrientViewToSectionBox(view3D, sectionBox);
                    transaction.Commit();
                }

                // The view is activated and zoomed after the commit, so it already carries the new
                // section box. The group's elements are then selected.
                uiDocument.ActiveView = view3D;
                uiDocument.RefreshActiveView();
                ZoomCurrentViewToSectionBox(uiDocument, view3D, sectionBox);
                SelectLocatedElements(uiDocument, uniqueElements);
            }
            catch (Exception ex)
            {
                EvdefenLogger.Error("Ошибка построения 3D-обрезки группы.", ex);
                MessageBox.Show(ex.Message, "Ошибка 3D-обрезки группы",
                                MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }



        #endregion
    }
}
