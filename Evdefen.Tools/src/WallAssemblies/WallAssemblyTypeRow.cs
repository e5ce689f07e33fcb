/*
 * One row of the types grid: a type signature with its group count, shared-layer count and core
 * thickness.
 */
namespace Evdefen.Commands.WallAssemblies
{
    internal sealed class WallAssemblyTypeRow
    {
        public string Signature { get; set; }
        public string Description { get; set; }
        public int Count { get; set; }
        public int SharedCount { get; set; }
        public double? CoreThicknessMm { get; set; }
    }
}
