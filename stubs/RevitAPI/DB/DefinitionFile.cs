// Stand-in for the host's API, written from the add-in's calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// A shared parameter file (Application.OpenSharedParameterFile): its GROUP and PARAM lines are read when it
    /// is opened, and groups and definitions created through it are appended to the file.
    /// </summary>
    public class DefinitionFile
    {
        internal DefinitionFile(string path)
        {
            Path = path;
            Groups = new DefinitionGroups(this);
            var groupsById = new Dictionary<string, DefinitionGroup>();
            foreach (var line in File.ReadAllLines(path))
            {
                var cells = line.Split('\t');
                if (cells[0] == "GROUP" && cells.Length >= 3)
                {
                    groupsById[cells[1]] = Groups.Add(cells[1], cells[2]);
                }
                else if (cells[0] == "PARAM" && cells.Length >= 6)
                {
                    DefinitionGroup group;
                    if (!groupsById.TryGetValue(cells[5], out group)) continue;
                    group.Definitions.Add(new ExternalDefinition(cells[2])
                    {
                        GUID = Guid.Parse(cells[1]),
                        DataType = new ForgeTypeId(cells[3]),
                        Visible = cells.Length < 7 || cells[6] != "0",
                        Description = cells.Length > 7 ? cells[7] : "",
                        UserModifiable = cells.Length < 9 || cells[8] != "0",
                    });
                }
            }
        }

        internal string Path { get; }

        public DefinitionGroups Groups { get; }

        internal void Append(string line)
        {
            var text = File.ReadAllText(Path);
            var separator = text.Length == 0 || text.EndsWith("\n", StringComparison.Ordinal) ? "" : "\r\n";
            File.AppendAllText(Path, separator + line + "\r\n");
        }
    }
}
