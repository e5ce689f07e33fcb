// Stand-in for the host's API, written from the add-in's calls.
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    /// <summary>A loaded family; its types are the FamilySymbols whose FamilyId names it.</summary>
    public class Family : Element
    {
        /// <summary>The family document EditFamily opens (made on first edit when a test gives none).</summary>
        internal Document FamilyDocument;

        public Category FamilyCategory { get; internal set; }

        public bool IsInPlace { get; internal set; }

        public bool IsEditable { get; internal set; } = true;

        public ISet<ElementId> GetFamilySymbolIds()
        {
            var ids = Document == null ? Enumerable.Empty<ElementId>()
                : Document.Elements.OfType<FamilySymbol>().Where(s => s.FamilyId == Id).Select(s => s.Id);
            return new HashSet<ElementId>(ids);
        }
    }
}
