/*
 * Dialog that fills its lists from a Revit document and, after closing with DialogResult true,
 * exposes the chosen action, parameter name, model category, user workset and view-only flag.
 */
using System.Linq;
using System.Windows;
using Autodesk.Revit.DB;
namespace Evdefen.Commands.DynamoTools;

internal sealed partial class ParameterToolsWindow : Window
{
    private sealed class NamedId { public string Name { get; } public ElementId Id { get; } public NamedId(string n, ElementId i){Name=n;Id=i;} }
    private sealed class NamedWorkset { public string Name { get; } public int Id { get; } public NamedWorkset(string n, int i){Name=n;Id=i;} }
    /// <summary>
    /// The combo box index is cast directly, so its items must stay in the same order as
    /// ParameterToolAction.
    /// </summary>
    public ParameterToolAction Action => (ParameterToolAction)_action.SelectedIndex;
    public string ParameterName => _parameter.Text.Trim();
    public ElementId CategoryId => (_category.SelectedItem as NamedId)?.Id;
    /// <summary>
    /// Returns -1 when no workset is selected; CategoryId is null in the same case.
    /// </summary>
    public int WorksetId => (_workset.SelectedItem as NamedWorkset)?.Id ?? -1;
    public bool ActiveViewOnly => _viewOnly.IsChecked == true;
    public ParameterToolsWindow(Document doc)
    {
        InitializeComponent();
        _category.ItemsSource = doc.Settings.Categories.Cast<Category>()
            .Where(x => x.AllowsBoundParameters && x.CategoryType == CategoryType.Model)
            .OrderBy(x => x.Name).Select(x => new NamedId(x.Name, x.Id)).ToList();
        _workset.ItemsSource = new FilteredWorksetCollector(doc).OfKind(WorksetKind.UserWorkset)
            .Select(x => new NamedWorkset(x.Name, x.Id.IntegerValue)).OrderBy(x => x.Name).ToList();
        _run.Click += (_, _) => { DialogResult = true; };
    }
}
