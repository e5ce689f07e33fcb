// Stand-in for the host's API, written from the add-in's calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Autodesk.Revit.UI
{
    /// <summary>
    /// What the add-in's ribbon calls built, in plain objects (no WPF), so a host program can list it:
    /// tabs, their panels, and the items with id, text, assembly, class and availability class.
    /// Each step is recorded first and then mirrored in Autodesk.Windows.ComponentManager.Ribbon;
    /// a mirror failure (e.g. no WPF under Mono) is kept in MirrorError and loses nothing here.
    /// </summary>
    internal sealed class RibbonRecord
    {
        internal List<RecordedTab> Tabs { get; } = new List<RecordedTab>();

        internal string MirrorError { get; private set; }

        internal RecordedTab AddTab(string name)
        {
            if (string.IsNullOrEmpty(name)) throw new Autodesk.Revit.Exceptions.ArgumentException("The tab name is empty.");
            if (Tabs.Any(tab => tab.Name == name)) throw new Autodesk.Revit.Exceptions.ArgumentException("The tab " + name + " already exists.");
            var recorded = new RecordedTab { Name = name };
            Tabs.Add(recorded);
            Mirror(() => RibbonMirror.Tab(recorded));
            return recorded;
        }

        internal RecordedPanel AddPanel(string tabName, string title)
        {
            var tab = Tabs.FirstOrDefault(item => item.Name == tabName);
            if (tab == null) throw new Autodesk.Revit.Exceptions.ArgumentException("The tab " + tabName + " does not exist.");
            if (tab.Panels.Any(item => item.Title == title)) throw new Autodesk.Revit.Exceptions.ArgumentException("The panel " + title + " already exists.");
            var recorded = new RecordedPanel { Tab = tab, Title = title };
            tab.Panels.Add(recorded);
            Mirror(() => RibbonMirror.Panel(recorded));
            return recorded;
        }

        internal RecordedItem AddItem(RecordedPanel panel, RecordedItem item)
        {
            CheckName(panel.Items, item);
            panel.Items.Add(item);
            Mirror(() => RibbonMirror.Item(panel, item));
            return item;
        }

        /// <summary>A button inside a pulldown, split button or stacked group.</summary>
        internal RecordedItem AddChild(RecordedItem parent, RecordedItem item)
        {
            CheckName(parent.Items, item);
            parent.Items.Add(item);
            Mirror(() => RibbonMirror.Child(parent, item));
            return item;
        }

        /// <summary>The item with this id (button name) anywhere on the ribbon, or null.</summary>
        internal RecordedItem Find(string id)
        {
            return Tabs.SelectMany(tab => tab.Panels).SelectMany(panel => Flatten(panel.Items)).FirstOrDefault(item => item.Name == id);
        }

        /// <summary>Raises Autodesk.Windows.ComponentManager.UIElementActivated for the item's mirror, as a click does.</summary>
        internal void Activate(RecordedItem item)
        {
            Mirror(() => RibbonMirror.Activated(item));
        }

        internal void Write(TextWriter writer)
        {
            foreach (var tab in Tabs)
            {
                writer.WriteLine("Tab " + tab.Name);
                foreach (var panel in tab.Panels)
                {
                    writer.WriteLine("  Panel " + panel.Title);
                    foreach (var item in panel.Items) Write(writer, item, "    ");
                }
            }
            if (MirrorError != null) writer.WriteLine("(AdWindows mirror failed: " + MirrorError + ")");
        }

        private static void Write(TextWriter writer, RecordedItem item, string indent)
        {
            var line = indent + item.Kind + " " + (item.Name ?? "-") + " \"" + (item.Text ?? "").Replace("\n", "\\n") + "\"";
            if (item.AssemblyName != null) line += " " + item.AssemblyName + " " + item.ClassName;
            if (item.AvailabilityClassName != null) line += " availability=" + item.AvailabilityClassName;
            writer.WriteLine(line);
            foreach (var child in item.Items) Write(writer, child, indent + "  ");
        }

        private static IEnumerable<RecordedItem> Flatten(IEnumerable<RecordedItem> items)
        {
            return items.SelectMany(item => new[] { item }.Concat(Flatten(item.Items)));
        }

        private static void CheckName(IEnumerable<RecordedItem> siblings, RecordedItem item)
        {
            if (item.Name != null && siblings.Any(other => other.Name == item.Name))
                throw new Autodesk.Revit.Exceptions.ArgumentException("An item named " + item.Name + " already exists here.");
        }

        private void Mirror(Action action)
        {
            try
            {
                action();
            }
            catch (Exception ex)
            {
                MirrorError = ex.GetType().Name + ": " + ex.Message;
            }
        }
    }

    internal sealed class RecordedTab
    {
        internal string Name { get; set; }

        internal List<RecordedPanel> Panels { get; } = new List<RecordedPanel>();

        /// <summary>The Autodesk.Windows.RibbonTab built for it, when the mirror works.</summary>
        internal object Mirror { get; set; }
    }

    internal sealed class RecordedPanel
    {
        internal RecordedTab Tab { get; set; }

        internal string Title { get; set; }

        internal List<RecordedItem> Items { get; } = new List<RecordedItem>();

        internal object Mirror { get; set; }
    }

    internal sealed class RecordedItem
    {
        /// <summary>PushButton, PulldownButton, SplitButton or Stacked.</summary>
        internal string Kind { get; set; }

        /// <summary>The button name given to its data: the id the ribbon items carry.</summary>
        internal string Name { get; set; }

        internal string Text { get; set; }

        internal string AssemblyName { get; set; }

        internal string ClassName { get; set; }

        internal string AvailabilityClassName { get; set; }

        internal string ToolTip { get; set; }

        internal List<RecordedItem> Items { get; } = new List<RecordedItem>();

        internal object Mirror { get; set; }
    }
}
