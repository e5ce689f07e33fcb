// Stand-in for the host's API, written from the add-in's calls.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    /// <summary>The definitions of a shared parameter group.</summary>
    public class Definitions
    {
        private readonly DefinitionFile _file;
        private readonly DefinitionGroup _group;
        /// <summary>
        /// Unlike Revit's Definitions, which can be enumerated and searched by name with get_Item,
        /// this stub offers neither, so its list cannot be read from outside.
        /// </summary>
        private readonly List<ExternalDefinition> _items = new List<ExternalDefinition>();

        internal Definitions(DefinitionFile file, DefinitionGroup group)
        {
            _file = file;
            _group = group;
        }

        public Definition Create(ExternalDefinitionCreationOptions options)
        {
            if (_items.Any(d => d.Name == options.Name))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The definition " + options.Name + " already exists.");
            var definition = new ExternalDefinition(options.Name)
            {
                GUID = options.GUID == Guid.Empty ? Guid.NewGuid() : options.GUID,
                DataType = options.DataType ?? new ForgeTypeId(""),
                Description = options.Description ?? "",
                Visible = options.Visible,
                UserModifiable = options.UserModifiable,
            };
            _file.Append("PARAM\t" + definition.GUID.ToString("D") + "\t" + definition.Name + "\t" + definition.DataType.TypeId + "\t\t"
                + _group.Id + "\t" + (definition.Visible ? "1" : "0") + "\t" + definition.Description + "\t" + (definition.UserModifiable ? "1" : "0"));
            return Add(definition);
        }

        internal ExternalDefinition Add(ExternalDefinition definition)
        {
            _items.Add(definition);
            return definition;
        }
    }
}
