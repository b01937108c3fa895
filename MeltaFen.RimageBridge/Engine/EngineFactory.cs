using MeltaFen.RimageBridge.Client;
using MeltaFen.RimageBridge.Configuration;
using MeltaFen.RimageBridge.Logging;
using MeltaFen.RimageBridge.Queue;

namespace MeltaFen.RimageBridge.Engine
{
    /// <summary>
    /// One shared place building a <see cref="JobEngine"/> so every host (service, desktop
    /// app, CLI driver) stays configuration-equivalent.
    /// </summary>
    public static class EngineFactory
    {
        public static JobEngine Create(ILogger log)
        {
            var connectionSettings = RimageConnectionSettings.LoadFromConfig();
            var workflowSettings = RimageWorkflowSettings.LoadFromConfig();
            var queues = QueuePaths.LoadFromConfig();
            // A single connection manager and order manager are built per engine and passed in, so
            // every host wires the engine the same way.
            var connectionManager = new RimageConnectionManager(connectionSettings, log);
            var orders = new RimageOrderManager();
            return new JobEngine(connectionManager, orders, queues, workflowSettings, connectionSettings.ClientId, log);
        }
    }
}
