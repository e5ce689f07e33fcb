/*
 * Lets the user pick which names from one or more sheets become new worksets. Each name is checked
 * through the supplied delegate, and names with a problem show its text and cannot be chosen. The
 * create button always shows how many names are chosen and is disabled at zero.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace Evdefen.Commands.WorksetContents {

    internal sealed class WorksetNameRow {
        public string Name { get; set; }
        public string Status { get; set; }
        public bool CanCreate { get; set; }
        public bool Create { get; set; }
    }

    internal sealed partial class AddWorksetsWindow : Window {
        private readonly Func<string, string> _nameProblem;
        private List<WorksetNameRow> _rows = new List<WorksetNameRow>();

        public AddWorksetsWindow( List<WorksetNamesSheet> sheets, Func<string, string> nameProblem ) {
            InitializeComponent();

            _nameProblem = nameProblem;
            // The sheet chooser is shown only when there is more than one sheet to choose from.
            _sheetPanel.Visibility = sheets.Count > 1 ? Visibility.Visible : Visibility.Collapsed;
            _sheets.ItemsSource = sheets;
            _sheets.SelectionChanged += ( s, e ) => Fill( _sheets.SelectedItem as WorksetNamesSheet );
            _all.Click += ( s, e ) => SetAll( true );
            _none.Click += ( s, e ) => SetAll( false );
            _create.Click += ( s, e ) => DialogResult = true;
            _cancel.Click += ( s, e ) => DialogResult = false;
            // Set after the SelectionChanged handler is attached, so this fires Fill for the first
            // sheet.
            _sheets.SelectedIndex = 0;
        }

        /// <summary>
        /// Rows whose name had a problem are left out even if their Create flag is set.
        /// </summary>
        public List<string> SelectedNames {
            get {
                return _rows
                    .Where( row => row.CanCreate && row.Create )
                    .Select( row => row.Name )
                    .ToList();
            }
        }

        private void Fill( WorksetNamesSheet sheet ) {
            _rows = ( sheet?.Names ?? new List<string>() )
                .Select( name => {
                    // A null result means the name is usable; such rows start checked, while the
                    // others keep the problem text as their status.
                    var problem = _nameProblem( name );
                    return new WorksetNameRow {
                        Name = name,
                        Status = problem ?? "Новый",
                        CanCreate = problem == null,
                        Create = problem == null
                    };
                } )
                .ToList();
            _names.ItemsSource = _rows;
            UpdateCreate();
        }

        private void SetAll( bool value ) {
            foreach ( var row in _rows.Where( row => row.CanCreate ) )
                row.Create = value;
            // The rows raise no change notifications, so the list is refreshed by hand to show the
            // new check states.
            _names.Items.Refresh();
            UpdateCreate();
        }

        private void CheckChanged( object sender, RoutedEventArgs e ) {
            UpdateCreate();
        }

        private void UpdateCreate() {
            var count = SelectedNames.Count;
            _create.Content = "Создать (" + count + ")";
            _create.IsEnabled = count > 0;
        }
    }
}
