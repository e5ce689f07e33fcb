// Stand-in for the host's API, written from the add-in's calls.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB.ExternalService
{
    /// <summary>A service with several servers, some of them active (the host would call the active ones).</summary>
    public class MultiServerService
    {
        private readonly List<Guid> _active = new List<Guid>();

        internal MultiServerService(ExternalServiceId id) { Id = id; }

        internal ExternalServiceId Id { get; }

        internal readonly List<IExternalServer> Servers = new List<IExternalServer>();

        /// <summary>The registered servers that are active.</summary>
        internal IEnumerable<IExternalServer> ActiveServers { get { return Servers.Where(s => _active.Contains(s.GetServerId())).ToList(); } }

        public bool AddServer(IExternalServer server)
        {
            if (Servers.Any(s => s.GetServerId() == server.GetServerId())) return false;
            Servers.Add(server);
            return true;
        }

        public IList<Guid> GetActiveServerIds() { return _active.ToList(); }

        public void SetActiveServers(IList<Guid> serverIds)
        {
            _active.Clear();
            _active.AddRange(serverIds.Distinct());
        }
    }
}
