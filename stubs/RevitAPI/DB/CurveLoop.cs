// Stand-in for the host's API, written from the add-in's calls.
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public class CurveLoop
    {
        internal List<Curve> Curves { get; } = new List<Curve>();

        public void Append(Curve curve) { Curves.Add(curve); }
    }
}
