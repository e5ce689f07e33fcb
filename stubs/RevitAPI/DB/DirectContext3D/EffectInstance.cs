// Stand-in for the host's API, written from the add-in's calls.
namespace Autodesk.Revit.DB.DirectContext3D
{
    public class EffectInstance
    {
        public EffectInstance(VertexFormatBits bits) { Bits = bits; }

        internal VertexFormatBits Bits { get; }
    }
}
