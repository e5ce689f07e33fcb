/*
 * A Revit command that opens a dialog listing the elements of a chosen user workset in the active
 * project. The command checks the license, requires a project rather than a family, and requires
 * existing worksets, then hands the workset list to the window. The window loads rows through
 * WorksetContentsService on each workset selection and filters them by the search text. From there
 * it can copy IDs, export CSV, and select and show elements in Revit. It can also create worksets
 * from names read from an Excel file, testing each name both in the picker and again during
 * creation.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Microsoft.Win32;
using Evdefen.Commands.Collisions;
using Evdefen.Licensing;

namespace Evdefen.Commands.WorksetContents {
    
    [Transaction( TransactionMode.Manual )]
    public sealed class WorksetContentsCommand : IExternalCommand {
        
        public Result Execute( ExternalCommandData commandData, ref string message, ElementSet elements ) {
            if ( !LicenseGate.Allow( GetType() ) )
                return Result.Cancelled;
            
            try {
                var uiDocument = commandData.Application.ActiveUIDocument;
                if ( uiDocument == null || uiDocument.Document.IsFamilyDocument ) {
                    TaskDialog.Show( "Состав РН", "Откройте проект Revit." );
                    return Result.Cancelled;
                }
                
                // Returns an empty list for a document without worksharing, which is the case the
                // message below reports.
                var worksets = WorksetContentsService.Worksets( uiDocument.Document );
                if ( worksets.Count == 0 ) {
                    TaskDialog.Show( "Состав РН", "В документе нет совместной работы — рабочих наборов нет." );
                    return Result.Cancelled;
                }

                new WorksetContentsWindow( uiDocument, worksets ).ShowDialog();
                return Result.Succeeded;
            } catch ( Exception ex ) {
                message = ex.Message;
                EvdefenLogger.Error( "Состав РН", ex );
                TaskDialog.Show( "Состав РН", "Не удалось получить состав рабочего набора:\n" + ex.Message );
                return Result.Failed;
            }
        }
    }

    internal sealed class WorksetOption {
        public WorksetId Id { get; set; }
        public string Name { get; set; }
        public bool IsOpen { get; set; }

        public override string ToString() {
            // Closed worksets get a marker appended to their display text.
            return IsOpen ? Name : Name + "  · закрыт";
        }
    }

    internal sealed class WorksetElementRow {
        public int Id { get; set; }
        public string Category { get; set; }
        public string Family { get; set; }
        public string Type { get; set; }
        public string Level { get; set; }
    }

    internal static class WorksetContentsService {
        
        /// <summary>
        /// Only user worksets, sorted by name.
        /// </summary>
        public static List<WorksetOption> Worksets( Document document ) {
            if ( !document.IsWorkshared )
                return new List<WorksetOption>();
            
            return new FilteredWorksetCollector( document )
                .OfKind( WorksetKind.UserWorkset )
                .ToWorksets()
                .Select( workset => new WorksetOption {
                    Id = workset.Id,
                    Name = workset.Name,
                    IsOpen = workset.IsOpen
                } )
                .OrderBy( workset => workset.Name )
                .ToList();
        }
        
        public static List<WorksetElementRow> Elements( Document document, WorksetId worksetId ) {
            // Level names are cached for all rows of this call, so each level is looked up once.
            var levels = new Dictionary<ElementId, string>();
            // The false argument keeps the filter uninverted, so only elements on this workset
            // pass; element types and elements without a category are then dropped.
            return new FilteredElementCollector( document )
                .WherePasses( new ElementWorksetFilter( worksetId, false ) )
                .WhereElementIsNotElementType()
                .Where( element => element.Category != null )
                .Select( element => Row( document, element, levels ) )
                .OrderBy( row => row.Category )
                .ThenBy( row => row.Family )
                .ThenBy( row => row.Type )
                .ThenBy( row => row.Id )
                .ToList();
        }
        
        /// <summary>
        /// Returns the reason text when the name cannot be used, or null when it is valid and not
        /// yet taken; both the add dialog and Create rely on null meaning usable.
        /// </summary>
        public static string NameProblem( Document document, string name ) {
            if ( !NamingUtils.IsValidName( name ) )
                return "Недопустимые символы";
            if ( !WorksetTable.IsWorksetNameUnique( document, name ) )
                return "Уже есть";
            return null;
        }
        
        public static int Create( Document document, IEnumerable<string> names ) {
            var created = 0;
            using ( var transaction = new Transaction(
                    document, EvdefenProduct.Name + ": добавить рабочие наборы" ) ) {
                transaction.Start();
                foreach ( var name in names ) {
                    // Names are checked again inside the transaction, so a name repeated in the
                    // list is created once. For "A", "A" the first creates the workset, the second
                    // fails the uniqueness check and is skipped, and 1 is returned.
                    if ( NameProblem( document, name ) != null )
                        continue;
                    Workset.Create( document, name );
                    created++;
                }
                // Committed even when nothing was created; the returned count tells the caller how
                // many were.
                transaction.Commit();
            }
            return created;
        }
        
        private static WorksetElementRow Row( Document document, Element element,
                Dictionary<ElementId, string> levels ) {
            // An element without a type gets an empty family and its own name as the type.
            var type = document.GetElement( element.GetTypeId() ) as ElementType;
            return new WorksetElementRow {
                Id = element.Id.IntegerValue,
                Category = element.Category.Name,
                Family = type?.FamilyName ?? "",
                Type = type?.Name ?? element.Name,
                Level = LevelName( document, element.LevelId, levels )
            };
        }

        private static string LevelName( Document document, ElementId levelId,
                Dictionary<ElementId, string> levels ) {
            // A missing or invalid level id gives an empty name; a level id not found in the
            // document is cached as empty too.
            if ( levelId == null || levelId == ElementId.InvalidElementId )
                return "";
            string name;
            if ( !levels.TryGetValue( levelId, out name ) )
                levels[ levelId ] = name = document.GetElement( levelId )?.Name ?? "";
            return name;
        }
    }

    internal sealed partial class WorksetContentsWindow : Window {
        /// <summary>
        /// Static, so the last viewed workset name outlives the window and is preselected the next
        /// time it opens in the same session.
        /// </summary>
        private static string _lastWorkset;

        private readonly UIDocument _uiDocument;
        private ICollectionView _view;
        private List<WorksetElementRow> _rows = new List<WorksetElementRow>();
        
        public WorksetContentsWindow( UIDocument uiDocument, List<WorksetOption> worksets ) {
            InitializeComponent();

            _uiDocument = uiDocument;
            // Parents the dialog to Revit's main window.
            new System.Windows.Interop.WindowInteropHelper( this ).Owner = Process.GetCurrentProcess().MainWindowHandle;
            _worksets.ItemsSource = worksets;
            _worksets.SelectionChanged += ( s, e ) => Load();
            _search.TextChanged += ( s, e ) => {
                _view?.Refresh();
                UpdateSummary();
            };
            _elements.SelectionChanged += ( s, e ) => UpdateShow();
            _elements.MouseDoubleClick += ( s, e ) => ShowSelected();
            _copyIds.Click += ( s, e ) => CopyIds();
            _export.Click += ( s, e ) => Export();
            _show.Click += ( s, e ) => ShowSelected();
            _close.Click += ( s, e ) => Close();
            _addWorksets.Click += ( s, e ) => AddWorksets();
            // Assigned after all handlers are attached, so this selection runs Load; falls back to
            // the first workset when the remembered name no longer exists.
            _worksets.SelectedItem = worksets.FirstOrDefault( x => x.Name == _lastWorkset )
                ?? worksets.FirstOrDefault();
        }

        private WorksetOption Current {
            get { return _worksets.SelectedItem as WorksetOption; }
        }
        
        private void Load() {
            var workset = Current;
            if ( workset == null )
                return;
            _lastWorkset = workset.Name;
            _rows = WorksetContentsService.Elements( _uiDocument.Document, workset.Id );
            _elements.ItemsSource = _rows;
            // The filter is set on the default view, which is what the grid shows for this list.
            // The search box only refreshes the view, so Matches rereads the text on each pass.
            _view = System.Windows.Data.CollectionViewSource.GetDefaultView( _rows );
            _view.Filter = Matches;
            UpdateSummary();
            UpdateShow();
        }
        
        private bool Matches( object item ) {
            // A blank query shows every row. Otherwise a row matches when its category, family,
            // type, level or ID contains the query, ignoring case; for example, "12" matches ID
            // 1203.
            var query = (_search.Text ?? "").Trim();
            if ( query.Length == 0 )
                return true;
            
            var row = (WorksetElementRow)item;
            return new[] { row.Category, row.Family, row.Type, row.Level, row.Id.ToString( CultureInfo.InvariantCulture ) }
                .Any( text => text != null && text.IndexOf( query, StringComparison.CurrentCultureIgnoreCase ) >= 0 );
        }

        // Всё, что дальше считает счётчики и выделение, идёт по видимому — фильтр строки
        // поиска применяется к ним так же, как к списку целиком.
        private List<WorksetElementRow> Visible() {
            return _view == null ? new List<WorksetElementRow>() : _view.Cast<WorksetElementRow>().ToList();
        }

        private void UpdateSummary() {
            var workset = Current;
            if ( workset == null ) {
                _summary.Text = "";
                return;
            }
            
            var visible = Visible();
            // Categories are ordered by row count, largest first, then by name, each written as
            // "name — count".
            var categories = string.Join( ", ", visible
                .GroupBy( row => row.Category )
                .OrderByDescending( group => group.Count() )
                .ThenBy( group => group.Key )
                .Select( group => group.Key + " — " + group.Count().ToString( CultureInfo.InvariantCulture ) ) );

            _summary.Text = ( workset.IsOpen ? "" : "Набор закрыт, он не открывался. " )
                + "Элементов: " + visible.Count.ToString( CultureInfo.InvariantCulture )
                + ( visible.Count == _rows.Count ? "" : " из " + _rows.Count.ToString( CultureInfo.InvariantCulture ) )
                + ( categories.Length == 0 ? "." : ". " + categories );
        }
        
        private void UpdateShow() {
            // Enabled only for an open workset with at least one selected row.
            _show.IsEnabled = Current?.IsOpen == true && _elements.SelectedItems.Count > 0;
        }
        
        private void ShowSelected() {
            // Rechecked here because a double-click reaches this method regardless of the button's
            // state; elements of a closed workset are not selected.
            if ( Current?.IsOpen != true )
                return;
            var ids = _elements.SelectedItems.Cast<WorksetElementRow>()
                .Select( row => new ElementId( row.Id ) ).ToList();
            if ( ids.Count == 0 )
                return;
            // Selection is set before zooming, so it remains even when ShowElements throws and the
            // exception is ignored.
            _uiDocument.Selection.SetElementIds( ids );

            try {
                _uiDocument.ShowElements( ids );
            } catch ( Autodesk.Revit.Exceptions.InvalidOperationException ) {
            }
        }
        
        private void CopyIds() {
            // Copies the selected rows' IDs, or all visible rows' IDs when nothing is selected, as
            // one semicolon-separated line.
            var rows = _elements.SelectedItems.Count > 0
                ? _elements.SelectedItems.Cast<WorksetElementRow>().ToList()
                : Visible();
            if ( rows.Count == 0 )
                return;
            Clipboard.SetText( string.Join( ";", rows.Select( row => row.Id.ToString( CultureInfo.InvariantCulture ) ) ) );
        }
        
        private void Export() {
            var workset = Current;
            // Exports only the rows that pass the search filter.
            var rows = Visible();
            if ( workset == null || rows.Count == 0 )
                return;

            var dialog = new SaveFileDialog {
                Filter = "CSV (*.csv)|*.csv",
                FileName = EvdefenProduct.Name + "-РН-" + Safe( workset.Name ) + ".csv"
            };
            if ( dialog.ShowDialog( this ) != true )
                return;
            
            // Semicolon-separated with CRLF line ends, written below as UTF-8 with a byte order
            // mark.
            var text = new StringBuilder( "Категория;Семейство;Тип;Уровень;ID\r\n" );
            foreach ( var row in rows )
                text.Append( Cell( row.Category ) ).Append( ';' ).Append( Cell( row.Family ) )
                    .Append( ';' ).Append( Cell( row.Type ) ).Append( ';' ).Append( Cell( row.Level ) )
                    .Append( ';' ).Append( row.Id ).Append( "\r\n" );
            File.WriteAllText( dialog.FileName, text.ToString(), new UTF8Encoding( true ) );
        }
        
        private void AddWorksets() {
            var dialog = new OpenFileDialog {
                Filter = "Книга Excel (*.xlsx)|*.xlsx",
                Title = "Список имён рабочих наборов"
            };
            if ( dialog.ShowDialog( this ) != true )
                return;

            List<WorksetNamesSheet> sheets;
            try {
                sheets = WorksetNamesReader.Read( dialog.FileName );
            } catch ( Exception ex ) when ( ex is IOException || ex is InvalidDataException || ex is System.Xml.XmlException ) {
                MessageBox.Show( this, "Не удалось прочитать файл:\n" + ex.Message, Title,
                    MessageBoxButton.OK, MessageBoxImage.Warning );
                return;
            }
            if ( sheets.Count == 0 ) {
                MessageBox.Show( this, "В первой колонке листов нет имён.", Title,
                    MessageBoxButton.OK, MessageBoxImage.Information );
                return;
            }

            var document = _uiDocument.Document;
            var window = new AddWorksetsWindow( sheets,
                name => WorksetContentsService.NameProblem( document, name ) ) { Owner = this };
            if ( window.ShowDialog() != true )
                return;

            int created;
            try {
                created = WorksetContentsService.Create( document, window.SelectedNames );
            } catch ( Autodesk.Revit.Exceptions.ApplicationException ex ) {
                MessageBox.Show( this, "Revit не дал создать рабочие наборы:\n" + ex.Message, Title,
                    MessageBoxButton.OK, MessageBoxImage.Warning );
                return;
            }

            // Reselecting the previous workset by name in the freshly loaded list runs Load, so
            // the new worksets appear and the element list is rebuilt.
            var current = Current?.Name;
            var worksets = WorksetContentsService.Worksets( document );
            _worksets.ItemsSource = worksets;
            _worksets.SelectedItem = worksets.FirstOrDefault( x => x.Name == current )
                ?? worksets.FirstOrDefault();
            MessageBox.Show( this, "Создано рабочих наборов: " + created + ".", Title,
                MessageBoxButton.OK, MessageBoxImage.Information );
        }
        
        private static string Cell( string text ) {
            text = text ?? "";
            // Quotes a field only when it contains a separator, quote or line break, doubling
            // inner quotes: a"b becomes "a""b".
            if ( text.IndexOfAny( new[] { ';', '"', '\r', '\n' } ) < 0 )
                return text;
            return "\"" + text.Replace( "\"", "\"\"" ) + "\"";
        }
        
        private static string Safe( string name ) {
            // Replaces characters not allowed in file names with underscores, e.g. "A/B" becomes
            // "A_B".
            return new string( name.Select( c => Path.GetInvalidFileNameChars().Contains( c ) ? '_' : c ).ToArray() );
        }
    }
}
