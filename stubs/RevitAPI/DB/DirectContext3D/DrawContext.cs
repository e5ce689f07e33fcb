// Stand-in for the host's API, written from the add-in's calls.
using System.Collections.Generic;

namespace Autodesk.Revit.DB.DirectContext3D
{
    /// <summary>
    /// The drawing context of the current pass. The stand-in records each flushed buffer; a test or RevitHost sets
    /// TransparentPass and calls a server's RenderScene.
    /// </summary>
    public static class DrawContext
    {
        internal static bool TransparentPass { get; set; }

        internal static List<Flush> Flushed { get; } = new List<Flush>();

        public static bool IsTransparentPass() { return TransparentPass; }

        public static void FlushBuffer(VertexBuffer vertexBuffer, int vertexCount, IndexBuffer indexBuffer, int indexCount,
            VertexFormat vertexFormat, EffectInstance effectInstance, PrimitiveType primitiveType, int start, int primitiveCount)
        {
            if (vertexBuffer.IsMapped || indexBuffer.IsMapped)
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("A buffer is still mapped.");
            Flushed.Add(new Flush
            {
                Vertices = vertexBuffer,
                VertexCount = vertexCount,
                Indices = indexBuffer,
                IndexCount = indexCount,
                Format = vertexFormat.Bits,
                Type = primitiveType,
                Start = start,
                PrimitiveCount = primitiveCount,
                Transparent = TransparentPass
            });
        }

        /// <summary>One flushed buffer.</summary>
        internal sealed class Flush
        {
            internal VertexBuffer Vertices;
            internal int VertexCount;
            internal IndexBuffer Indices;
            internal int IndexCount;
            internal VertexFormatBits Format;
            internal PrimitiveType Type;
            internal int Start;
            internal int PrimitiveCount;
            internal bool Transparent;
        }
    }
}
