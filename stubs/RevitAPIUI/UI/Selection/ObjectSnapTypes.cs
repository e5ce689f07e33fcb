// Stand-in for the host's API, written from the add-in's calls.
using System;

namespace Autodesk.Revit.UI.Selection
{
    [Flags]
    public enum ObjectSnapTypes
    {
        Endpoints = 1,
        Nearest = 2,
        Intersections = 4
    }
}
