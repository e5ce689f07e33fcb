/*
 * Gives a WPF window, owned by the Revit main window, for adding Revit links to a document in bulk
 * and for reloading existing ones. Server models come from a cached folder structure shown as a
 * filterable tree; they and local .rvt files are dragged, double-clicked or added into a queue of
 * LinkRequest rows, each with suggested type and instance worksets. PlaceAll loads the queue
 * synchronously on the UI thread through BatchLinkLoader, and Recreate deletes and reloads checked
 * model links. After every load the existing-link list is rebuilt, and both the queue warnings and
 * the tree's linked marks are recomputed from it by path or file name.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using Autodesk.Revit.DB;
using Microsoft.Win32;
using Evdefen.Commands.Collisions;

namespace Evdefen.Commands.BatchLinks
{
    // Massovaja zagruzka svjazej.
    internal sealed partial class BatchLinksWindow : Window
    {
        // Format peretaskivanija vnutri okna. Dannye idut obektami, ne stroka putej:
        // dva servera mogut derzhat modeli s odnim imenem v raznyh papkah.
        private const string DragFormat = "EvdefenServerModels";
        // Status strochkoj — odna forma na oba spiska.
        private const string Loaded_ = "Загружена";

        /// <summary>
        /// Target document; read for worksets, model links and the model centre, and changed by
        /// loading and recreating links.
        /// </summary>
        private readonly Document _document;
        /// <summary>
        /// Passed with the host to RevitServerBrowser to choose the known servers and the saved
        /// structure cache.
        /// </summary>
        private readonly string _year;
        /// <summary>
        /// Empty when the project has no worksets; SuggestWorkset then returns null and the workset
        /// columns are hidden.
        /// </summary>
        private readonly List<WorksetChoice> _worksets;
        private readonly ObservableCollection<LinkRequest> _requests = new ObservableCollection<LinkRequest>();
        /// <summary>
        /// Null until a server structure is opened; ShowTree clears the tree while it is null.
        /// </summary>
        private RevitServerCache _cache;
        /// <summary>
        /// Token of the latest server read. A new read or closing the window cancels the previous
        /// one.
        /// </summary>
        private CancellationTokenSource _download;
        /// <summary>
        /// Rebuilt by LoadModelLinks; every link match in the tree and queue is made against this
        /// list.
        /// </summary>
        private List<ModelLinkRow> _links = new List<ModelLinkRow>();
        /// <summary>
        /// Roots of the tree last built by ShowTree; replaced on each rebuild, and the previous
        /// roots are read first to carry over checks and expansion.
        /// </summary>
        private List<ServerNode> _roots = new List<ServerNode>();
        private bool _busy;        // idet zagruzka — okno ne zakryvaetsja, knopki zablokirovany
        private System.Windows.Point _dragStart;
        private ServerNode _dragNode;
        // Gruppovaja pravka: esli vydeleno neskol'ko strok, vybor rabochego nabora v odnoj stroke
        // razdaetsja vsem vydelennym. Klik po spisku mozhet sbrosit' vydelenie ran'she, chem
        // izmenitsja znachenie, poetomu gruppa zapominaetsja pri nazhatii myshi.
        private List<LinkRequest> _editGroup;
        /// <summary>
        /// Set while RequestChanged copies a workset to other rows, so the change events those
        /// copies raise are ignored.
        /// </summary>
        private bool _propagating;

        public BatchLinksWindow(Document document, string year)
        {
            InitializeComponent();
            _document = document;
            _year = year;

            var helper = new WindowInteropHelper(this);
            // Makes the Revit main window the owner, so this window stays in front of it.
            helper.Owner = Process.GetCurrentProcess().MainWindowHandle;

            _worksets = BatchLinkLoader.Worksets(document);
            if (_worksets.Count == 0)
            {
                // V proektah bez rabochih naborov kolonki rabochih naborov skryvajutsja.
                _queueHint.Visibility = Visibility.Collapsed;
                _typeColumn.Visibility = _instanceColumn.Visibility = Visibility.Collapsed;
                _modelTypeColumn.Visibility = _modelInstanceColumn.Visibility = Visibility.Collapsed;
            }
            _queue.ItemsSource = _requests;
            _requests.CollectionChanged += (s, e) => UpdateQueueHint();
            _placement.ItemsSource = PlacementOption.All;
            // Restores the placement used last in this process. _lastPlacement starts at the
            // enum's default value.
            _placement.SelectedItem = PlacementOption.All.First(x => x.Value == _lastPlacement);
            _placement.SelectionChanged += (s, e) => _lastPlacement = Placement;

            List<string> known = RevitServerBrowser.KnownServers(year);
            _server.ItemsSource = known;
            // Preference order: the server used last in this process, then the first known server
            // that has a saved cache, then the first known server, then an empty box.
            _server.Text = _lastServer ?? known.FirstOrDefault(x => RevitServerBrowser.LoadCache(x, year) != null)
                ?? known.FirstOrDefault() ?? "";

            _open.Click += async (s, e) => await OpenServer(false);
            _refresh.Click += async (s, e) => await OpenServer(true);
            _filter.TextChanged += (s, e) => ShowTree();
            _tree.MouseDoubleClick += (s, e) =>
            {
                var node = _tree.SelectedItem as ServerNode;
                // Double-click adds only models; double-clicking a folder just toggles it as
                // usual.
                if (node != null && node.IsModel) AddNodes(new[] { node });
            };
            _tree.PreviewMouseLeftButtonDown += TreeMouseDown;
            _tree.PreviewMouseMove += TreeMouseMove;
            // The list is built before AddNodes clears the checks, so the whole checked set is
            // added.
            _addChecked.Click += (s, e) => AddNodes(Models(_roots)
                .Where(n => n.IsChecked == true).ToList());
            _addFiles.Click += (s, e) => AddFiles();

            _queue.DragEnter += QueueDragOver;
            _queue.DragOver += QueueDragOver;
            _queue.DragLeave += (s, e) => UpdateQueueHint();
            _queue.Drop += QueueDrop;
            _queue.PreviewMouseLeftButtonDown += QueueMouseDown;
            _queue.PreviewKeyDown += (s, e) =>
            {
                // Delete is left to a combo box that has focus, so editing a workset does not
                // remove rows.
                if (e.Key == Key.Delete && !(e.OriginalSource is ComboBox))
                {
                    RemoveSelected();
                    e.Handled = true;
                }
            };
            _remove.Click += (s, e) => RemoveSelected();
            _place.Click += (s, e) => PlaceAll();

            _checkAll.Click += (s, e) =>
            {
                // Toggles: if every row is checked all are cleared, otherwise all are checked.
                // With no rows All is true and nothing changes.
                bool all = _links.All(x => x.IsChecked);
                foreach (ModelLinkRow row in _links) row.IsChecked = !all;
            };
            _checkSelected.Click += (s, e) =>
            {
                foreach (ModelLinkRow row in _modelLinks.SelectedItems.Cast<ModelLinkRow>()) row.IsChecked = true;
            };
            _recreate.Click += (s, e) => Recreate();

            _close.Click += (s, e) => Close();
            Closing += (s, e) =>
            {
                // Vo vremja zagruzki okno ne zakryvaetsja.
                if (_busy) { e.Cancel = true; return; }
                // Chtenie struktury servera prekrashhaetsja vmeste s oknom.
                _download?.Cancel();
            };

            // Filled before the tree opens, so MarkLinked can already mark linked models.
            LoadModelLinks();

            // Esli struktura servera uzhe sohranena — srazu pokazyvaem.
            if (!string.IsNullOrWhiteSpace(_server.Text) && RevitServerBrowser.LoadCache(_server.Text.Trim(), year) != null)
                Loaded += async (s, e) => await OpenServer(false);

            UpdateQueueHint();
            UpdateStatus();
        }

        private LinkPlacement Placement
        {
            // Falls back to shared placement when nothing is selected.
            get { return (_placement.SelectedItem as PlacementOption)?.Value ?? LinkPlacement.Shared; }
        }

        private async Task OpenServer(bool reload)
        {
            string host = (_server.Text ?? "").Trim();
            if (host.Length == 0) { _serverInfo.Text = "Укажите Revit Server."; return; }
            // Remembered even if the read then fails.
            _lastServer = host;

            // Refresh skips the cache and always downloads; Open downloads only when no cache is
            // saved for this host and version.
            RevitServerCache cache = reload ? null : RevitServerBrowser.LoadCache(host, _year);
            if (cache == null)
            {
                _download?.Cancel();
                var cancel = new CancellationTokenSource();
                // The callback and the checks below use the local token, so progress and results
                // from a superseded read are discarded.
                _download = cancel;
                _open.IsEnabled = _refresh.IsEnabled = false;
                _serverInfo.Text = "Читаю структуру " + host + "…";
                try
                {
                    // The download runs on a worker thread. Its folder-count progress is
                    // marshalled back to the UI with BeginInvoke.
                    cache = await Task.Run(() => RevitServerBrowser.Download(host, _year, folders =>
                    {
                        Dispatcher.BeginInvoke(new Action(() =>
                        {
                            if (!cancel.IsCancellationRequested)
                                _serverInfo.Text = "Читаю структуру " + host + "… папок: " + folders;
                        }));
                    }, cancel.Token));
                    // A read that was cancelled without throwing also leaves _cache and the tree
                    // unchanged.
                    if (cancel.IsCancellationRequested) return;
                }
                catch (OperationCanceledException) { return; }
                catch (Exception ex)
                {
                    _serverInfo.Text = "Не удалось прочитать " + host + " (Revit Server " + _year + "): " + Message(ex);
                    return;
                }
                finally
                {
                    // Runs on every exit path, cancellation included.
                    _open.IsEnabled = _refresh.IsEnabled = true;
                }
            }
            _cache = cache;
            ShowTree();
        }

        private static string Message(Exception ex)
        {
            while (ex is AggregateException && ex.InnerException != null) ex = ex.InnerException;
            return ex.Message;
        }

        // Derevo stroitsja zanovo pri kazhdom fil'tre. Otmetki perenosjatsja po puti modeli.
        private void ShowTree()
        {
            // Without a cache the tree is cleared.
            if (_cache == null) { _tree.ItemsSource = null; return; }
            string query = (_filter.Text ?? "").Trim();
            // Checks are carried to the new nodes by model path, ignoring case.
            var checkedPaths = new HashSet<string>(
                Models(_roots).Where(n => n.IsChecked == true).Select(n => n.Path),
                StringComparer.OrdinalIgnoreCase);
            // Pri postrojenii zapominaem, kakie papki otkryty, inache
            // kazhdyj vvod v pole poiska zakryval by otkrytoe derevo.
            var wasExpanded = new HashSet<string>(
                Folders(_roots).Where(n => n.IsExpanded).Select(n => n.Path),
                StringComparer.OrdinalIgnoreCase);
            var folders = new Dictionary<string, ServerNode>(StringComparer.OrdinalIgnoreCase);
            var roots = new List<ServerNode>();
            // Returns the node for a folder path, creating it and, recursively, its missing
            // ancestors. An empty path means the root level, so null is returned and the caller
            // adds to roots. Example: "A/B" creates B, then Folder("A") creates A under roots, and
            // B goes into A.Children. The dictionary keeps one node per path.
            ServerNode Folder(string path)
            {
                if (path.Length == 0) return null;
                ServerNode existing;
                if (folders.TryGetValue(path, out existing)) return existing;
                int cut = path.LastIndexOf('/');
                var node = new ServerNode
                {
                    Name = path.Substring(cut + 1),
                    Path = path,
                    IsExpanded = query.Length > 0 || wasExpanded.Contains(path)
                };
                folders[path] = node;
                ServerNode parent = Folder(cut < 0 ? "" : path.Substring(0, cut));
                (parent == null ? roots : parent.Children).Add(node);
                return node;
            }
            int found = 0;
            // Folders sort before models (false before true), so in unfiltered mode the folders
            // come first within each parent.
            foreach (RevitServerEntry item in _cache.Entries.OrderBy(e => e.IsModel).ThenBy(e => e.Path, StringComparer.CurrentCultureIgnoreCase))
            {
                if (!item.IsModel)
                {
                    // With a filter, empty or non-matching folders are not created; only folders
                    // on the path to a matching model appear, created through Folder below.
                    if (query.Length == 0) Folder(item.Path);
                    continue;
                }
                // Matching is a substring test on the whole path, so a folder name also matches
                // every model inside it.
                if (query.Length > 0 && item.Path.IndexOf(query, StringComparison.CurrentCultureIgnoreCase) < 0) continue;
                int cut = item.Path.LastIndexOf('/');
                var model = new ServerNode
                {
                    Name = item.Path.Substring(cut + 1),
                    Path = item.Path,
                    IsModel = true,
                    IsChecked = checkedPaths.Contains(item.Path)
                };
                ServerNode parent = Folder(cut < 0 ? "" : item.Path.Substring(0, cut));
                (parent == null ? roots : parent.Children).Add(model);
                found++;
            }
            // Each folder's count includes models in all its subfolders, since Models recurses.
            foreach (ServerNode folder in folders.Values) folder.Models = Models(folder.Children).Count();
            _roots = roots;
            MarkLinked();
            _tree.ItemsSource = roots;
            // The total counts all models in the cache; "найдено" is added only when a filter is
            // active.
            _serverInfo.Text = _cache.Host + ": моделей " + _cache.Entries.Count(e => e.IsModel)
                + (query.Length > 0 ? ", найдено " + found : "") + ". Структура от " + _cache.LoadedAt.ToString("dd.MM.yyyy HH:mm")
                + " — «Обновить», если на сервере появились новые модели.";
        }

        // Pomechaem v dereve modeli, kotorye uzhe zagruzheny svjaz'ju.
        private void MarkLinked()
        {
            if (_cache == null) return;
            foreach (ServerNode node in Models(_roots))
                node.IsLinked = Linked(RevitServerBrowser.ModelPath(_cache.Host, node.Path)) != null;
        }

        /// <summary>
        /// Depth-first, parent before children. Given folder nodes, it returns every model below
        /// them.
        /// </summary>
        private static IEnumerable<ServerNode> Models(IEnumerable<ServerNode> nodes)
        {
            foreach (ServerNode node in nodes)
            {
                if (node.IsModel) yield return node;
                foreach (ServerNode child in Models(node.Children)) yield return child;
            }
        }

        /// <summary>
        /// Yields folders only and does not descend into model nodes.
        /// </summary>
        private static IEnumerable<ServerNode> Folders(IEnumerable<ServerNode> nodes)
        {
            foreach (ServerNode node in nodes.Where(n => !n.IsModel))
            {
                yield return node;
                foreach (ServerNode child in Folders(node.Children)) yield return child;
            }
        }

        // Klik po strelke raskrytija ne nachinaet peretaskivanie.
        private void TreeMouseDown(object sender, MouseButtonEventArgs e)
        {
            // Cleared first, so a press on the expander arrow or on empty space starts no drag.
            _dragNode = null;
            if (Ancestor<System.Windows.Controls.Primitives.ToggleButton>(e.OriginalSource as DependencyObject) != null) return;
            TreeViewItem item = Ancestor<TreeViewItem>(e.OriginalSource as DependencyObject);
            _dragNode = item == null ? null : item.DataContext as ServerNode;
            _dragStart = e.GetPosition(_tree);
        }

        private void TreeMouseMove(object sender, MouseEventArgs e)
        {
            // A drag needs a press recorded on a tree item and the left button still held.
            if (_dragNode == null || e.LeftButton != MouseButtonState.Pressed || _cache == null) return;
            Vector offset = e.GetPosition(_tree) - _dragStart;
            // Nothing happens until the pointer moves past the system drag threshold on either
            // axis.
            if (Math.Abs(offset.X) < SystemParameters.MinimumHorizontalDragDistance
                && Math.Abs(offset.Y) < SystemParameters.MinimumVerticalDragDistance) return;
            // Papka peretaskivaetsja celikom, otmechennaja model' — vmeste so vsemi otmechennymi.
            List<ServerNode> models;
            if (!_dragNode.IsModel)
                models = Models(new[] { _dragNode }).ToList();
            else if (_dragNode.IsChecked != true)
                models = new List<ServerNode> { _dragNode };
            else
                models = Models(_roots).Where(n => n.IsChecked == true).ToList();
            // Cleared before DoDragDrop, so moves during or after the drag do not start another.
            _dragNode = null;
            // Happens for an empty folder.
            if (models.Count == 0) return;
            // Blocks until the drop ends. The node list is passed as an object under the window's
            // own format.
            DragDrop.DoDragDrop(_tree, new DataObject(DragFormat, models), DragDropEffects.Copy);
            // DragOver may have shown the hint; this resets it if the drop landed elsewhere.
            UpdateQueueHint();
        }

        private void QueueDragOver(object sender, DragEventArgs e)
        {
            // Accepts the window's own node data or at least one .rvt file from Explorer.
            bool ok = e.Data.GetDataPresent(DragFormat) || DroppedFiles(e.Data).Count > 0;
            e.Effects = ok ? DragDropEffects.Copy : DragDropEffects.None;
            // Shows the hint area as a drop target even when the queue is not empty;
            // UpdateQueueHint hides it again on leave or drop.
            if (ok) _dropHint.Visibility = Visibility.Visible;
            e.Handled = true;
        }

        private void QueueDrop(object sender, DragEventArgs e)
        {
            var items = e.Data.GetData(DragFormat) as List<ServerNode>;
            // Server nodes take priority. AddNodes already refreshes the status line, so only the
            // file branch calls UpdateStatus.
            if (items != null) AddNodes(items);
            else
            {
                foreach (string file in DroppedFiles(e.Data)) AddRequest(file);
                UpdateStatus();
            }
            UpdateQueueHint();
            e.Handled = true;
        }

        // Iz peretaskivaemyh fajlov berutsja tol'ko .rvt.
        private static List<string> DroppedFiles(IDataObject data)
        {
            if (!data.GetDataPresent(DataFormats.FileDrop)) return new List<string>();
            var files = data.GetData(DataFormats.FileDrop) as string[];
            // The extension test ignores case, so ".RVT" is accepted; all other files are dropped
            // silently.
            return files == null ? new List<string>() : files
                .Where(f => string.Equals(Path.GetExtension(f), ".rvt", StringComparison.OrdinalIgnoreCase)).ToList();
        }

        // Podskazka vidna, poka spisok pust.
        private void UpdateQueueHint()
        {
            _dropHint.Visibility = _requests.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        private static T Ancestor<T>(DependencyObject element) where T : DependencyObject
        {
            // Walks up from the clicked element. Visuals use the visual parent; content elements
            // such as text runs have none, so the logical parent is used. Returns null when no
            // ancestor of type T exists.
            while (element != null && !(element is T))
                element = element is Visual || element is System.Windows.Media.Media3D.Visual3D
                    ? VisualTreeHelper.GetParent(element) : LogicalTreeHelper.GetParent(element);
            return element as T;
        }

        private void AddNodes(IEnumerable<ServerNode> nodes)
        {
            // Server paths need the host, which comes from the cache.
            if (_cache == null) return;
            foreach (ServerNode node in nodes.ToList())
            {
                AddRequest(RevitServerBrowser.ModelPath(_cache.Host, node.Path));
                // Clears the check so the node no longer counts among checked models for a later
                // add or drag.
                node.IsChecked = false;
            }
            UpdateStatus();
        }

        // Fajly s diska dobavljajutsja v tot zhe spisok, chto i modeli servera.
        private void AddFiles()
        {
            var dialog = new OpenFileDialog
            {
                Filter = "Модели Revit (*.rvt)|*.rvt",
                Multiselect = true,
                Title = "Модели для связей"
            };
            // Nothing is added when the dialog is cancelled.
            if (dialog.ShowDialog(this) != true) return;
            foreach (string file in dialog.FileNames) AddRequest(file);
            UpdateStatus();
        }

        private void AddRequest(string path)
        {
            // Odin fajl — odin raz.
            if (_requests.Any(r => string.Equals(r.Path, path, StringComparison.OrdinalIgnoreCase))) return;
            // Also serves as the row's display name.
            string name = FileName(path);
            WorksetChoice workset = SuggestWorkset(name);
            var request = new LinkRequest
            {
                Name = name,
                Path = path,
                Worksets = _worksets,
                TypeWorkset = workset,
                InstanceWorkset = workset
            };
            // A model that is already linked gets its warning as soon as it is added.
            CheckLinked(request);
            request.PropertyChanged += RequestChanged;
            _requests.Add(request);
        }

        // Imja fajla v polnom puti mozhet byt s ljubym otdelitelem.
        private static string FileName(string path)
        {
            // Server paths use forward slashes; turning them into backslashes lets GetFileName
            // take the last segment. Example: "A/B/m.rvt" gives "m.rvt".
            return Path.GetFileName((path ?? "").Replace('/', '\\'));
        }

        // Sopostavljaem po polnomu puti, zatem po imeni fajla.
        private ModelLinkRow Linked(string path)
        {
            // A full-path match is preferred, so a file-name match that may be another copy is
            // used only when no path matches.
            return _links.FirstOrDefault(l => string.Equals(l.Path, path, StringComparison.OrdinalIgnoreCase))
                ?? _links.FirstOrDefault(l => l.Path != null && string.Equals(FileName(l.Path), FileName(path), StringComparison.OrdinalIgnoreCase));
        }

        // Uzhe zagruzhennaja svjaz' pomechaetsja preduprezhdeniem.
        private void CheckLinked(LinkRequest request)
        {
            // Rows loaded in this session keep their status.
            if (request.Status == Loaded_) return;
            ModelLinkRow existing = Linked(request.Path);
            if (existing == null)
            {
                // Clears only warnings this method set (starting with "Уже "), so error messages
                // from a failed load stay visible.
                if (request.IsWarning && request.Status != null && request.Status.StartsWith("Уже ")) { request.Status = null; request.IsWarning = false; }
                return;
            }
            // Same path means this very file is linked; otherwise only the file name matches
            // another location.
            bool same = string.Equals(existing.Path, request.Path, StringComparison.OrdinalIgnoreCase);
            request.Status = same
                ? "Уже в модели — пропускается (обновить — на вкладке «Связи в модели»)"
                : "Уже есть связь с таким именем из другого места: " + existing.Path;
            request.IsWarning = true;
        }

        private void RemoveSelected()
        {
            // Copied first because removing rows changes SelectedItems during the loop.
            foreach (LinkRequest item in _queue.SelectedItems.Cast<LinkRequest>().ToList())
            {
                // Unsubscribed so a removed row cannot trigger group propagation.
                item.PropertyChanged -= RequestChanged;
                _requests.Remove(item);
            }
            UpdateStatus();
        }

        // Porjadok poiska rabochego nabora: po imeni fajla, zatem «svjaz'»/«link», zatem
        // aktivnyj, zatem pervyj v spiske.
        private WorksetChoice SuggestWorkset(string file)
        {
            // No worksets, no suggestion; the rows keep null.
            if (_worksets.Count == 0) return null;
            string stem = Path.GetFileNameWithoutExtension(file);
            WorksetId active = BatchLinkLoader.ActiveWorkset(_document);
            // A match is either the file stem inside the workset name, or a workset name of at
            // least four characters inside the stem; && binds tighter than ||, so the length test
            // applies only to the second case. Example: stem "AR_Building" matches workset
            // "Building" but not "AR". The empty-stem guard is needed because IndexOf of an empty
            // string returns 0 and would match every workset.
            WorksetChoice byName = _worksets.FirstOrDefault(
                w => stem.Length > 0 &&  (w.Name.IndexOf(stem, StringComparison.CurrentCultureIgnoreCase) >= 0
                          || stem.IndexOf(w.Name, StringComparison.CurrentCultureIgnoreCase) >= 0 && w.Name.Length >= 4));
            return byName
                ?? _worksets.FirstOrDefault(
                    w => w.Name.IndexOf("связ", StringComparison.CurrentCultureIgnoreCase) >= 0
                      || w.Name.IndexOf("link", StringComparison.OrdinalIgnoreCase) >= 0)
                ?? _worksets.FirstOrDefault(w => w.Id == active)
                ?? _worksets.First();
        }

        // Pri nazhatii na spisok v odnoj iz neskol'kih vydelennyh strok gruppa zapominaetsja
        // zdes' (sm. komm. k polju _editGroup).
        private void QueueMouseDown(object sender, MouseButtonEventArgs e)
        {
            // Reset on every press, so an earlier group never carries over to an unrelated click.
            _editGroup = null;
            var original = e.OriginalSource as DependencyObject;
            // Only presses inside a workset combo box can start a group edit.
            if (Ancestor<ComboBox>(original) == null) return;
            // S Shift/Ctrl klik menjaet vydelenie — gruppu ne zapominaem.
            if (Keyboard.Modifiers != ModifierKeys.None) return;
            var row = Ancestor<DataGridRow>(original)?.Item as LinkRequest;
            // A combo box in a row outside the selection edits that row only.
            if (row == null || !_queue.SelectedItems.Contains(row)) return;
            if (_queue.SelectedItems.Count > 1) _editGroup = _queue.SelectedItems.Cast<LinkRequest>().ToList();
        }

        // Izmenennyj rabochij nabor razdaetsja vsem strokam gruppy, zatem vydelenie gruppy
        // vosstanavlivaetsja.
        private void RequestChanged(object sender, PropertyChangedEventArgs e)
        {
            var row = sender as LinkRequest;
            if (_propagating || row == null) return;
            if (e.PropertyName != "TypeWorkset" && e.PropertyName != "InstanceWorkset") return;
            // The group saved at mouse-down is used first, since the click may already have
            // reduced the selection; otherwise the current multi-row selection is used if it
            // contains the edited row.
            List<LinkRequest> group = _editGroup != null && _editGroup.Contains(row) ? _editGroup
                : _queue.SelectedItems.Count > 1 && _queue.SelectedItems.Contains(row)
                ? _queue.SelectedItems.Cast<LinkRequest>().ToList() : null;
            if (group == null) return;
            _propagating = true;
            try
            {
                // Only the property that changed is copied, so type and instance worksets stay
                // independent.
                foreach (LinkRequest other in group.Where(r => !ReferenceEquals(r, row)))
                {
                    if (e.PropertyName == "TypeWorkset") other.TypeWorkset = row.TypeWorkset;
                    else other.InstanceWorkset = row.InstanceWorkset;
                }
            }
            finally
            {
                _propagating = false;
            }
            // Vydelenie vosstanavlivaetsja posle obrabotki klika.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                _queue.SelectedItems.Clear();
                foreach (LinkRequest r in group.Where(_requests.Contains)) _queue.SelectedItems.Add(r);
                _editGroup = group;
            }), System.Windows.Threading.DispatcherPriority.Background);
        }

        private void PlaceAll()
        {
            // Rows already loaded in this window are not loaded again.
            List<LinkRequest> pending = _requests.Where(r => r.Status != Loaded_).ToList();
            if (pending.Count == 0) { _status.Text = "Добавьте модели в список."; return; }
            // Paths of links already in the model, ignoring case; such requests are skipped and
            // counted, and keep their warning status.
            var existing = new HashSet<string>(
                _links.Where(l => l.Path != null).Select(l => l.Path), StringComparer.OrdinalIgnoreCase);
            LinkPlacement placement = Placement;
            int loaded = 0, failed = 0, skipped = 0;
            Run(() =>
            {
                // Centr modeli vychisljaetsja odin raz dlja vseh svjazej.
                ModelCenter center = placement == LinkPlacement.Center ? ModelCenter.Of(_document) : null;
                for (int i = 0; i < pending.Count; i++)
                {
                    LinkRequest request = pending[i];
                    if (existing.Contains(request.Path)) { skipped++; continue; }
                    request.Status = "Загружаю…";
                    request.IsWarning = false;
                    _status.Text = "Загружаю " + (i + 1) + " из " + pending.Count + ": " + request.Name;
                    _queue.ScrollIntoView(request);
                    // The loop runs on the UI thread, so the window is pumped to repaint the
                    // status before each blocking load and after it.
                    Pump();
                    try
                    {
                        // The row's status is the string Load returns; any return without an
                        // exception counts as loaded.
                        request.Status = BatchLinkLoader.Load(_document, request, placement, center);
                        loaded++;
                        existing.Add(request.Path); // povtornyj put' propuskaetsja
                    }
                    catch (Exception ex)
                    {
                        request.Status = "Ошибка: " + ex.Message;
                        request.IsWarning = true;
                        failed++;
                    }
                    Pump();
                }
            });
            // Rebuilds the link list, so queue warnings and tree marks include the new links.
            LoadModelLinks();
            _status.Text = "Загружено связей: " + loaded
                + (skipped > 0 ? ", пропущено уже загруженных: " + skipped : "")
                + (failed > 0 ? ", не загружено: " + failed + " — причина в столбце «Состояние»." : ".");
        }

        private void LoadModelLinks()
        {
            _links = BatchLinkLoader.ModelLinks(_document, _worksets);
            foreach (ModelLinkRow row in _links) row.Status = row.IsLoaded ? Loaded_ : "Выгружена";
            _modelLinks.ItemsSource = _links;
            // Statusy v spiske zagruzki obnovljajutsja po novym svjazjam.
            foreach (LinkRequest request in _requests) CheckLinked(request);
            MarkLinked();
        }

        private void Recreate()
        {
            // The checkbox state of the rows chosen on the links tab, not the grid selection.
            List<ModelLinkRow> chosen = _links.Where(l => l.IsChecked).ToList();
            if (chosen.Count == 0) { _status.Text = "Отметьте связи, которые нужно обновить."; return; }
            // The same placement choice applies to new links and to recreated ones.
            PlacementOption placement = (PlacementOption)_placement.SelectedItem;
            string question = "Обновить связей: " + chosen.Count + "."
                + "\n\nОни будут удалены вместе со всеми экземплярами и загружены заново (по одному экземпляру) из того же файла. Размещение: "
                + placement.Name.ToLowerInvariant() + "."
                + (chosen.Any(r => r.Instances > 1) ? "\n\nУ некоторых связей несколько экземпляров — останется один." : "")
                + "\n\nПрикрепления к связи (размеры, марки, виды по связи) могут потеряться.";
            // Nothing is deleted unless the user confirms.
            if (MessageBox.Show(this, question, EvdefenProduct.Name + " — обновить связи",
                    MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;

            var results = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            Run(() =>
            {
                _status.Text = "Удаляю связи: " + chosen.Count + "…";
                Pump();
                // The callback runs before each model is loaded, to show its name and keep the
                // window painting.
                BatchLinkLoader.Recreate(_document, chosen, placement.Value, row =>
                {
                    _status.Text = "Загружаю: " + row.Name;
                    Pump();
                });
                // Stroki ot LoadModelLinks sozdajutsja zanovo — statusy perenosjatsja po puti.
                foreach (ModelLinkRow row in chosen) if (row.Path != null) results[row.Path] = row.Status;
            });
            LoadModelLinks();
            foreach (ModelLinkRow row in _links)
            {
                string status;
                // Reapplies the result statuses to the new rows, overwriting the loaded/unloaded
                // status set by LoadModelLinks.
                if (row.Path != null && results.TryGetValue(row.Path, out status)) row.Status = status;
            }
            // A link counts as done only if its status equals the loaded status.
            int done = results.Values.Count(s => s == Loaded_);
            _status.Text = "Обновлено связей: " + done + " из " + chosen.Count + ".";
            // The failure list reads the old row objects, which still hold the statuses set during
            // the run.
            if (done < chosen.Count)
                MessageBox.Show(this, string.Join("\n", chosen.Where(r => r.Status != Loaded_).Select(r => r.Name + ": " + r.Status)),
                    EvdefenProduct.Name + " — обновить связи", MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        // Na vremja zagruzki okno blokiruetsja, oshibka pokazyvaetsja soobshheniem.
        private void Run(Action action)
        {
            // While set, the Closing handler cancels closing the window.
            _busy = true;
            _tabs.IsEnabled = _placement.IsEnabled = _close.IsEnabled = false;
            Cursor = Cursors.Wait;
            // Errors are logged and shown, not passed on, so the finally block always unlocks the
            // window.
            try { action(); }
            catch (Exception ex)
            {
                EvdefenLogger.Error("Загрузка связей", ex);
                MessageBox.Show(this, ex.Message, EvdefenProduct.Name + " — загрузка связей",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                _busy = false;
                _tabs.IsEnabled = _placement.IsEnabled = _close.IsEnabled = true;
                // Null brings back the default cursor.
                Cursor = null;
            }
        }

        // Daet oknu perersovat'sja vo vremja dolgoj operacii.
        private static void Pump()
        {
            // Queues an empty action at Background priority and waits for it; input and rendering,
            // which have higher priority, are processed first, so the window repaints during a
            // long synchronous operation.
            Dispatcher.CurrentDispatcher.Invoke(DispatcherPriority.Background, new Action(() => { }));
        }

        private void UpdateStatus()
        {
            // Shows a drag hint when the queue is empty, otherwise its row count.
            _status.Text = _requests.Count == 0
                ? "Перетащите модели сервера или файлы .rvt в список справа."
                : "В списке моделей: " + _requests.Count + ".";
        }

        // Poslednij server i razmeshhenie pomnjatsja do konca processa.
        private static string _lastServer;
        /// <summary>
        /// Updated on every change of the placement selection.
        /// </summary>
        private static LinkPlacement _lastPlacement;
    }
}
