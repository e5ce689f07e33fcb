// Stand-in for the host's API, written from the add-in's calls.
using System.Collections.Generic;

namespace Autodesk.Revit.DB.DirectContext3D
{
    /// <summary>Holds the vertices written through its streams while mapped.</summary>
    public class VertexBuffer
    {
        public VertexBuffer(int sizeInFloats) { SizeInFloats = sizeInFloats; }

        internal int SizeInFloats { get; }

        internal bool IsMapped { get; private set; }

        /// <summary>
        /// Keeps vertices as objects for tests rather than as packed floats for the graphics card.
        /// </summary>
        internal List<XYZ> Positions { get; } = new List<XYZ>();

        internal List<XYZ> Normals { get; } = new List<XYZ>();

        internal List<ColorWithTransparency> Colors { get; } = new List<ColorWithTransparency>();

        public void Map(int sizeInFloats)
        {
            if (sizeInFloats > SizeInFloats) throw new Autodesk.Revit.Exceptions.ArgumentException("The mapped size exceeds the buffer.");
            IsMapped = true;
        }

        public void Unmap() { IsMapped = false; }

        public VertexStreamPositionColored GetVertexStreamPositionColored() { return new VertexStreamPositionColored(this); }

        public VertexStreamPositionNormalColored GetVertexStreamPositionNormalColored() { return new VertexStreamPositionNormalColored(this); }

        internal void Add(XYZ position, XYZ normal, ColorWithTransparency color, int sizeInFloats)
        {
            if (!IsMapped) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The buffer is not mapped.");
            if ((Positions.Count + 1) * sizeInFloats > SizeInFloats) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The buffer is full.");
            Positions.Add(position);
            Normals.Add(normal);
            Colors.Add(color);
        }
    }
}
