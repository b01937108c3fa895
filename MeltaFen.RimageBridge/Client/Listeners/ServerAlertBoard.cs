using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;

namespace MeltaFen.RimageBridge.Client.Listeners
{
    /// <summary>
    /// The human-readable Messaging Server error for DCM to show on the jobline label.
    ///
    /// The SDK speaks XML; the label needs the dialog's title, device and message
    /// rather than a raw code. Alerts are read only, never dismissed, and not pre-filtered.
    /// </summary>
    public static class ServerAlertBoard
    {
        /// <summary>
        /// How long a recorded notice stays claimable, so a transient notice does not
        /// keep the label red after the fault cleared and the job carried on.
        /// </summary>
        public static readonly TimeSpan Validity = TimeSpan.FromSeconds(150);

        /// <summary>
        /// Guards ByOrder, which is written from API callbacks and read by label code.
        /// </summary>
        private static readonly object Gate = new object();
        /// <summary>
        /// Keyed by order id, ignoring case; the empty string holds the latest alert with no order.
        /// </summary>
        private static readonly Dictionary<string, Entry> ByOrder =
            new Dictionary<string, Entry>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// DialogId lets an acknowledgement retract the notice; AtUtc drives expiry.
        /// </summary>
        private sealed class Entry { public string Text; public string DialogId; public DateTime AtUtc; }

        /// <summary>Record an alert. Read only: only the first element is inspected.</summary>
        public static void Record(string xml, DateTime? nowUtc = null)
        {
            if (String.IsNullOrWhiteSpace(xml)) { return; }

            string title = null, device = null, message = null, orderId = null, dialogId = null;
            // DTDs are ignored and no resolver is set, so the alert text cannot pull in external
            // content.
            var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null };
            using (var reader = XmlReader.Create(new StringReader(xml), settings))
            {
                while (reader.Read())
                {
                    if (reader.NodeType != XmlNodeType.Element) { continue; }
                    // Only a root AlertDialog or ErrorDialog element is read; any other first
                    // element leaves every field null.
                    if (reader.LocalName != "AlertDialog" && reader.LocalName != "ErrorDialog") { break; }
                    title = reader.GetAttribute("Title");
                    device = reader.GetAttribute("Device");
                    message = reader.GetAttribute("Message");
                    orderId = reader.GetAttribute("OrderId");
                    dialogId = reader.GetAttribute("ID");
                    break;
                }
            }

            string text = Compose(title, device, message);
            // An alert with no title, device or message is dropped.
            if (text.Length == 0) { return; }

            lock (Gate)
            {
                // Only the latest alert per order is kept; a newer one replaces it.
                ByOrder[orderId ?? ""] = new Entry { Text = text, DialogId = dialogId ?? "", AtUtc = nowUtc ?? DateTime.UtcNow };
            }
        }

        /// <summary>The operator has cleared the dialog, so the label retracts the notice.</summary>
        public static void Acknowledged(string dialogId)
        {
            if (String.IsNullOrEmpty(dialogId)) { return; }
            lock (Gate)
            {
                var stale = new List<string>();
                foreach (var pair in ByOrder) { if (pair.Value.DialogId == dialogId) { stale.Add(pair.Key); } }
                foreach (var key in stale) { ByOrder.Remove(key); }
            }
        }

        /// <summary>
        /// The message belonging to this order if one arrived recently, else the most recent
        /// unattributed one. Anything older yields null.
        /// </summary>
        public static string CurrentFor(string orderId, DateTime? nowUtc = null)
        {
            var now = nowUtc ?? DateTime.UtcNow;
            lock (Gate)
            {
                // The order's own entry is tried first, then the unattributed one; a null orderId
                // checks only the unattributed entry.
                foreach (string key in new[] { orderId ?? "", "" })
                {
                    Entry entry;
                    if (!ByOrder.TryGetValue(key, out entry)) { continue; }
                    // Entries exactly 150 s old still count; older ones are removed as they are
                    // found.
                    if (now - entry.AtUtc <= Validity) { return entry.Text; }
                    ByOrder.Remove(key);
                }
            }
            return null;
        }

        public static void Clear()
        {
            lock (Gate) { ByOrder.Clear(); }
        }

        /// <summary>
        /// Caps the label text: a 450-character message is cut to its first 300 characters.
        /// </summary>
        private const int MaxLength = 300;

        private static string Compose(string title, string device, string message)
        {
            var parts = new List<string>();
            if (!String.IsNullOrWhiteSpace(title)) { parts.Add(title.Trim()); }
            if (!String.IsNullOrWhiteSpace(device)) { parts.Add("(" + device.Trim() + ")"); }
            string head = String.Join(" ", parts.ToArray());
            // Title "Error", device "R1" and message "Jam" give "Error (R1): Jam".
            string text = String.IsNullOrWhiteSpace(message)
                ? head
                : (head.Length > 0 ? head + ": " : "") + message.Trim();

            // One line, bounded.
            text = text.Replace("\r", " ").Replace("\n", " ");
            return text.Length <= MaxLength ? text : text.Substring(0, MaxLength);
        }
    }
}
