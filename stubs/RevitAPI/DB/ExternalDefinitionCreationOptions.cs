// Stand-in for the host's API, written from the add-in's calls.
using System;

namespace Autodesk.Revit.DB
{
    public class ExternalDefinitionCreationOptions
    {
        public ExternalDefinitionCreationOptions(string name, ForgeTypeId dataType)
        {
            Name = name;
            DataType = dataType;
        }

        internal string Name { get; }

        internal ForgeTypeId DataType { get; }

        public Guid GUID { get; set; }

        public string Description { get; set; }

        public bool UserModifiable { get; set; } = true;

        public bool Visible { get; set; } = true;
    }
}
