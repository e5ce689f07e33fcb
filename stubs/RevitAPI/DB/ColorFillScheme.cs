// Stand-in for the host's API, written from the add-in's calls.
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    /// <summary>A colour fill scheme (rooms, areas...) and its entries.</summary>
    public class ColorFillScheme : Element
    {
        private readonly List<ColorFillSchemeEntry> _entries = new List<ColorFillSchemeEntry>();

        internal ColorFillScheme() { }

        /// <summary>Adds an entry with a fill pattern; used by tests.</summary>
        internal ColorFillSchemeEntry AddEntry(ElementId fillPatternId)
        {
            var entry = new ColorFillSchemeEntry(_entries.Count) { FillPatternId = fillPatternId };
            _entries.Add(entry);
            return entry.Copy();
        }

        /// <summary>Copies of the entries; change one and give it back with UpdateEntry.</summary>
        public IList<ColorFillSchemeEntry> GetEntries()
        {
            return _entries.Select(e => e.Copy()).ToList();
        }

        public void UpdateEntry(ColorFillSchemeEntry entry)
        {
            var index = _entries.FindIndex(e => e.Key == entry.Key);
            if (index < 0) throw new Autodesk.Revit.Exceptions.ArgumentException("В схеме нет такой записи.");
            _entries[index] = entry.Copy();
        }
    }

    /// <summary>An entry of a colour fill scheme.</summary>
    public class ColorFillSchemeEntry
    {
        internal ColorFillSchemeEntry(int key) { Key = key; }

        internal int Key { get; }

        public ElementId FillPatternId { get; set; } = ElementId.InvalidElementId;

        internal ColorFillSchemeEntry Copy()
        {
            return (ColorFillSchemeEntry)MemberwiseClone();
        }
    }
}
