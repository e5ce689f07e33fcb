/*
 * Holds one row of cube results: ids, status texts, section and level labels, the rule with its
 * reason, the view (ViewId starts at -1), the link instance and a centre point.
 */
using Autodesk.Revit.DB;

namespace Evdefen.Commands.Openings;

internal sealed class CubeToolRow
{
    public int CubeId { get; set; }
    public string CubeUniqueId { get; set; }
    public string Status { get; set; }
    public string ModelStatus { get; set; }
    public string Section { get; set; }
    public string Level { get; set; }
    public string Rule { get; set; }
    public string Reason { get; set; }
    public int ViewId { get; set; } = -1;
    public string ViewName { get; set; }
    public int LinkInstanceId { get; set; }
    public XYZ Center { get; set; }
}
