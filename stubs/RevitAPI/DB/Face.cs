// Stand-in for the host's API, written from the add-in's calls.
namespace Autodesk.Revit.DB
{
    public class Face : GeometryObject
    {
        internal Face(Solid solid, int index)
        {
            Solid = solid;
            Index = index;
        }

        internal Solid Solid { get; }

        internal int Index { get; }

        public virtual double Area { get { return 0; } }

        /// <summary>A reference when the face belongs to an element's geometry read with ComputeReferences.</summary>
        public Reference Reference
        {
            get
            {
                if (Solid == null || Solid.Owner == null) return null;
                return Reference.ToGeometry(Solid.Owner, this, Solid.Key + "/" + Index + ":SURFACE");
            }
        }

        public virtual Mesh Triangulate() { return new Mesh(new XYZ[0], new int[0]); }
    }
}
