/*
 * Gathers every system a discovery broadcast reports into a thread-safe bag and logs its host
 * name, address, suite version and which servers it hosts. DiscoveredSystems hands callers a copy
 * of what has been gathered so far.
 */
using System.Collections.Generic;
using System.Linq;
using Rimage.Client.Api;
using MeltaFen.RimageBridge.Logging;

namespace MeltaFen.RimageBridge.Client.Listeners
{
    /// <summary>
    /// Diagnostic ISystemDiscoveryListener that records systems found on the network.
    /// Discovery is broadcast-based and may miss remote systems;
    /// always allow direct host-name/IP connect as the fallback.
    /// </summary>
    public sealed class DiagnosticSystemDiscoveryListener : ISystemDiscoveryListener
    {
        private readonly ILogger _log;

        public IReadOnlyCollection<CDiscoveredSystem> DiscoveredSystems
        {
            // Each read copies the bag into a new list, so a caller's snapshot does not grow as
            // later systems arrive. Its order need not match the order in which systems were
            // found.
            get { return _discovered.ToList(); }
        }
        private readonly System.Collections.Concurrent.ConcurrentBag<CDiscoveredSystem> _discovered =
            new System.Collections.Concurrent.ConcurrentBag<CDiscoveredSystem>();

        public DiagnosticSystemDiscoveryListener(ILogger log)
        {
            _log = log;
        }

        public void OnDiscoveredSystem(CDiscoveredSystem system)
        {
            // Nothing is de-duplicated: a system reported twice appears twice in
            // DiscoveredSystems.
            _discovered.Add(system);
            _log.Info("[Discovery] Found system: Hostname=" + system.Hostname +
                      ", IPAddress=" + system.IPAddress + ", " +
                      string.Format("SuiteVersion={0}, Messaging={1}, ",
                          system.SuiteVersion, system.HasMessagingServer) +
                      string.Format("Image={0}, Production={1}, ",
                          system.HasImagingServer, system.HasProductionServer) +
                      string.Format("Bridge={0}",
                          system.HasBridgeServer));
        }
    }
}
