// Stand-in for the host's API, written from the add-in's calls.
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// Unlike Revit's DefinitionGroups, this stub is not enumerable, so a foreach over a file's
    /// groups cannot compile against it.
    /// </summary>
    public class DefinitionGroups
    {
        private readonly DefinitionFile _file;
        private readonly List<DefinitionGroup> _groups = new List<DefinitionGroup>();

        internal DefinitionGroups(DefinitionFile file) { _file = file; }

        public DefinitionGroup get_Item(string name) { return _groups.FirstOrDefault(g => g.Name == name); }

        public DefinitionGroup Create(string name)
        {
            if (get_Item(name) != null) throw new Autodesk.Revit.Exceptions.ArgumentException("The group " + name + " already exists.");
            var id = (_groups.Select(g => int.TryParse(g.Id, out var n) ? n : 0).DefaultIfEmpty(0).Max() + 1).ToString();
            if (!_groups.Any()) _file.Append("*GROUP\tID\tNAME");
            _file.Append("GROUP\t" + id + "\t" + name);
            return Add(id, name);
        }

        internal DefinitionGroup Add(string id, string name)
        {
            var group = new DefinitionGroup(_file, id, name);
            _groups.Add(group);
            return group;
        }
    }
}
