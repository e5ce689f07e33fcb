// Stand-in for the host's API, written from the add-in's calls.
using System;

namespace Autodesk.Revit.DB
{
    public class WorksharingTooltipInfo : IDisposable
    {
        internal WorksharingTooltipInfo() { }

        public string Creator { get; internal set; } = string.Empty;

        public string LastChangedBy { get; internal set; } = string.Empty;

        public string Owner { get; internal set; } = string.Empty;

        public void Dispose()
        {
        }
    }
}
