/*
 * Plain data holders for clash reporting: a clashing element, a named group of clash items with a
 * preview, and the title and group metadata used for export.
 */
using System;
using System.Collections.Generic;

namespace Evdefen.Commands.Collisions
{
    public class ClashElement
    {
        public int ElementId { get; set; }
        public string ModelName { get; set; }
        public string Level { get; set; }
        public string Category { get; set; }
        public string Family { get; set; }
        public string Type { get; set; }
        /// <summary>
        /// Only model, category and family appear in the text, joined by " | "; the id, level and
        /// type are left out.
        /// </summary>
        public override string ToString() { return ModelName + " | " + Category + " | " + Family; }
    }

    public class ClashGroup
    {
        public string InstanceKey { get; set; }
        public string Name { get; set; }
        public string ImagePath { get; set; }
        public ClashItem Preview { get; set; }
        /// <summary>
        /// Items is get-only and starts empty, so callers add to it rather than replacing it.
        /// </summary>
        public List<ClashItem> Items { get; } = new List<ClashItem>();
    }

    internal sealed class ClashExportInfo
    {
        public string Title { get; set; }
        public string Project { get; set; }
        public string Version { get; set; }
        public DateTime? PreviousVersion { get; set; }
        public string Filters { get; set; }
    }

    internal sealed class ClashExportGroup
    {
        public string Name { get; set; }
        public string Test { get; set; }
        public string ImagePath { get; set; }
        public int Count { get; set; }
    }
}
