// Stand-in for the host's API, written from the add-in's calls.
namespace Autodesk.Revit.DB
{
    public class BoundingBoxUV
    {
        internal BoundingBoxUV(UV min, UV max)
        {
            Min = min;
            Max = max;
        }

        public UV Min { get; }

        public UV Max { get; }
    }
}
