// Stand-in for the host's API, written from the add-in's calls.
using System.Runtime.CompilerServices;
using Autodesk.Windows;

namespace Autodesk.Revit.UI
{
    /// <summary>
    /// Mirrors the ribbon record in Autodesk.Windows.ComponentManager.Ribbon. Only RibbonRecord calls it,
    /// inside try/catch, and never inlined, so a type-load failure stays inside that call.
    /// </summary>
    internal static class RibbonMirror
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void Tab(RecordedTab tab)
        {
            var mirror = new Autodesk.Windows.RibbonTab { Id = tab.Name, Name = tab.Name, Title = tab.Name };
            // The tab's panels and items are mirrored even when the ribbon itself (WPF) cannot load.
            tab.Mirror = mirror;
            AddToRibbon(mirror);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void AddToRibbon(Autodesk.Windows.RibbonTab tab)
        {
            ComponentManager.Ribbon.Tabs.Add(tab);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void Panel(RecordedPanel panel)
        {
            var tab = panel.Tab.Mirror as Autodesk.Windows.RibbonTab;
            if (tab == null) return;
            var mirror = new Autodesk.Windows.RibbonPanel { Source = new RibbonPanelSource { Title = panel.Title } };
            tab.Panels.Add(mirror);
            panel.Mirror = mirror;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void Item(RecordedPanel panel, RecordedItem item)
        {
            var owner = panel.Mirror as Autodesk.Windows.RibbonPanel;
            if (owner == null) return;
            owner.Source.Items.Add(Build(item));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void Child(RecordedItem parent, RecordedItem item)
        {
            var owner = parent.Mirror as RibbonItemGroup;
            if (owner == null) return;
            owner.Items.Add(Build(item));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void Activated(RecordedItem item)
        {
            var mirror = item.Mirror as Autodesk.Windows.RibbonItem;
            if (mirror != null) ComponentManager.RaiseUIElementActivated(mirror);
        }

        private static Autodesk.Windows.RibbonItem Build(RecordedItem item)
        {
            // Pulldowns, split buttons and stacked groups hold their buttons in Items.
            var mirror = item.Kind == "PushButton" ? new Autodesk.Windows.RibbonItem() : new RibbonItemGroup();
            mirror.Id = item.Name;
            mirror.Text = item.Text;
            item.Mirror = mirror;
            return mirror;
        }
    }
}
