// Stand-in for the host's API, written from the add-in's calls.
using System.Collections.Generic;

namespace Autodesk.Revit.DB.ExternalService
{
    /// <summary>The services of the session (one per id, made on first request).</summary>
    public static class ExternalServiceRegistry
    {
        private static readonly Dictionary<ExternalServiceId, MultiServerService> Services = new Dictionary<ExternalServiceId, MultiServerService>();

        public static MultiServerService GetService(ExternalServiceId serviceId)
        {
            lock (Services)
            {
                MultiServerService service;
                if (!Services.TryGetValue(serviceId, out service)) Services[serviceId] = service = new MultiServerService(serviceId);
                return service;
            }
        }
    }
}
