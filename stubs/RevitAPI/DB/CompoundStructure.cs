// Stand-in for the host's API, written from the add-in's calls.
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    /// <summary>The layers of a host type, outside to inside.</summary>
    public class CompoundStructure
    {
        internal CompoundStructure(IEnumerable<CompoundStructureLayer> layers)
        {
            Layers = layers.ToList();
        }

        internal List<CompoundStructureLayer> Layers { get; }

        public int LayerCount { get { return Layers.Count; } }

        public IList<CompoundStructureLayer> GetLayers() { return Layers.Select(l => l.Copy()).ToList(); }

        public void SetMaterialId(int layerIdx, ElementId materialId)
        {
            if (layerIdx < 0 || layerIdx >= Layers.Count) throw new Autodesk.Revit.Exceptions.ArgumentException("The layer index is out of range.");
            Layers[layerIdx].MaterialId = materialId;
        }

        internal CompoundStructure Copy() { return new CompoundStructure(Layers.Select(l => l.Copy())); }
    }
}
