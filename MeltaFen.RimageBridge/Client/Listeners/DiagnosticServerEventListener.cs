/*
 * Writes each Messaging Server event to the log, at Warn level for shutdown, pause,
 * shutdown-pending and alerts and at Info level for the rest. Alerts and dialog acknowledgements
 * are also passed to the static ServerAlertBoard. Record keeps the alert's readable text for its
 * order, and Acknowledged later drops every notice carrying the same dialog ID. No other event
 * changes any state.
 */
using System;
using Rimage.Client.Api;
using Rimage.Client.Api.Exception;
using MeltaFen.RimageBridge.Logging;

namespace MeltaFen.RimageBridge.Client.Listeners
{
    /// <summary>
    /// Diagnostic IServerEventListener that logs every Messaging Server event without
    /// taking destructive action. Events:
    ///   OnServerActive, OnServerShutdown, OnServerStartPending,
    ///   OnServerAlert(string xml), OnServerDialogAcknowledged,
    ///   OnServerResume, OnServerPause, OnServerPausePending,
    ///   OnServerShutdownPending, OnServerStartupMessage.
    /// </summary>
    public sealed class DiagnosticServerEventListener : IServerEventListener
    {
        private readonly ILogger _log;

        public DiagnosticServerEventListener(ILogger log)
        {
            _log = log;
        }

        public void OnServerActive(string serverInfo)
        {
            _log.Info("[ServerEvent] OnServerActive: " + serverInfo);
        }

        public void OnServerShutdown(string serverId)
        {
            _log.Warn("[ServerEvent] OnServerShutdown: serverId=" + serverId);
        }

        public void OnServerStartPending(string serverId)
        {
            _log.Info("[ServerEvent] OnServerStartPending: serverId=" + serverId);
        }

        public void OnServerAlert(string xmlAlert)
        {
            // The raw alert XML is logged before it is parsed, so the full text is kept whatever
            // Record makes of it.
            _log.Warn("[ServerEvent] OnServerAlert (ALERT): " + xmlAlert);
            // Keep the human message for DCM's operator-facing label. An unreadable
            // alert remains in the audit trail even without a user-facing message.
            try { ServerAlertBoard.Record(xmlAlert); }
            catch (Exception e) { _log.Warn("[ServerEvent] The alert could not be read: " + e.Message); }
        }

        public void OnServerDialogAcknowledged(string serverId, string dialogId)
        {
            _log.Info("[ServerEvent] OnServerDialogAcknowledged: serverId=" + serverId +
                      ", dialogId=" + dialogId);
            // An empty or null dialogId changes nothing. Otherwise every stored notice with that
            // dialog ID is removed, whatever order it belongs to. An alert without an ID attribute
            // is stored with an empty dialog ID, so it is never retracted here. It drops out only
            // when CurrentFor finds it older than the 150-second Validity.
            ServerAlertBoard.Acknowledged(dialogId);
        }

        public void OnServerResume(string serverId)
        {
            _log.Info("[ServerEvent] OnServerResume: serverId=" + serverId);
        }

        public void OnServerPause(string serverId)
        {
            _log.Warn("[ServerEvent] OnServerPause: serverId=" + serverId);
        }

        public void OnServerPausePending(string serverId)
        {
            _log.Info("[ServerEvent] OnServerPausePending: serverId=" + serverId);
        }

        public void OnServerShutdownPending(string serverId)
        {
            _log.Warn("[ServerEvent] OnServerShutdownPending: serverId=" + serverId);
        }

        public void OnServerStartupMessage(string serverId, string message)
        {
            _log.Info("[ServerEvent] OnServerStartupMessage: serverId=" + serverId +
                      ", message=" + message);
        }
    }
}
