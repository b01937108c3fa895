// Stand-in for the Rimage Messaging Server, run in this process: it takes orders, hands them to
// the publisher (Publisher.cs), reports their status to the listeners with the status XML, and
// keeps durable orders and their last status on disk so that a client can recover them after a
// restart. State folder: RIMAGE_STANDIN_ROOT, else <temp>/Rimage.StandIn/<port>.
// Pace of the publisher: RIMAGE_STANDIN_STEP_MS milliseconds a step (default 250).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Xml;
using Rimage.Client.Api.Exception;

namespace Rimage.Client.Api
{
    internal sealed class Order
    {
        internal string OrderId, ClientId, Xml;
        internal XmlElement Root;
        internal bool IsProduction, Durable, Unknown, Running, CancelRequested;
        internal string State = "QUEUED", LastStatus;
        internal int Percent;
        internal IOrderStatusListener Listener;
        internal readonly ManualResetEvent Wake = new ManualResetEvent(false);
    }

    internal sealed class MessagingServer
    {
        internal static readonly string ImageServerId = Dns.GetHostName().ToUpperInvariant() + "_ImageServer";
        internal static readonly string ProductionServerId = Dns.GetHostName().ToUpperInvariant() + "_ProductionServer";

        private readonly object _gate = new object();
        private readonly Dictionary<string, Order> _orders = new Dictionary<string, Order>(StringComparer.OrdinalIgnoreCase);
        private readonly List<Order> _recovering = new List<Order>();
        private readonly string _folder;
        private volatile bool _stopped;

        internal IOrderStatusListener ClientListener;
        internal string PublishedFolder { get; }

        internal MessagingServer(int port, string clientId)
        {
            string root = Environment.GetEnvironmentVariable("RIMAGE_STANDIN_ROOT");
            if (string.IsNullOrEmpty(root))
            {
                root = Path.Combine(Path.GetTempPath(), "Rimage.StandIn", port.ToString(CultureInfo.InvariantCulture));
            }
            _folder = Path.Combine(root, "Orders", FileName(clientId));
            PublishedFolder = Path.Combine(root, "Published");
        }

        internal COrderDescription Submit(string xml, IOrderStatusListener listener, bool durable)
        {
            XmlElement root = Parse(xml);
            var order = new Order
            {
                OrderId = root.GetAttribute("OrderId"), ClientId = root.GetAttribute("ClientId"), Xml = xml,
                Root = root, IsProduction = root.Name == "ProductionOrder", Durable = durable, Listener = listener
            };
            if (order.OrderId.Length == 0) { throw new CBaseException("The order has no OrderId."); }
            if (order.ClientId != CSystemManager.GetInstance().ClientId)
            { throw new CBaseException("The order's ClientId is not the connected client."); }
            lock (_gate)
            {
                if (_orders.ContainsKey(order.OrderId) || File.Exists(OrderFile(order.OrderId)))
                { throw new CBaseException("Order id already in use: " + order.OrderId); }
                _orders[order.OrderId] = order;
                if (durable)
                {
                    Directory.CreateDirectory(_folder);
                    File.WriteAllText(OrderFile(order.OrderId), xml);
                }
            }
            Start(order);
            XmlElement target = root["Target"];
            string cluster = target == null ? "" : target.GetAttribute("Cluster");
            if (!order.IsProduction)
            {
                return new CImageOrderDescription { OrderId = order.OrderId, ClientId = order.ClientId, TargetCluster = cluster };
            }
            int copies;
            int.TryParse(root.GetAttribute("Copies"), out copies);
            return new CProductionOrderDescription
            {
                OrderId = order.OrderId, ClientId = order.ClientId, TargetCluster = cluster, Copies = copies,
                MediaType = root["Media"] == null ? "" : root["Media"].GetAttribute("Type")
            };
        }

        internal void Recover(COrderDescription desc, IOrderStatusListener listener)
        {
            lock (_gate)
            {
                Order order = Find(desc.OrderId) ?? new Order
                {
                    OrderId = desc.OrderId, ClientId = desc.ClientId, Unknown = true,
                    IsProduction = desc is CProductionOrderDescription
                };
                order.Listener = listener;
                _recovering.Add(order);
            }
        }

        /// <summary>Sends each recovered order's last status, then carries on with unfinished ones.</summary>
        internal void ReplayRecovered()
        {
            List<Order> batch;
            lock (_gate) { batch = _recovering.ToList(); _recovering.Clear(); }
            foreach (Order order in batch)
            {
                if (order.Unknown)
                {
                    Deliver(order, "FAILED", 0, "", "ORDER_NOT_FOUND", "The server has no record of order " + order.OrderId + ".");
                    continue;
                }
                IOrderStatusListener listener = order.Listener;
                if (order.LastStatus != null && listener != null) { Notify(listener, order.LastStatus); }
                if (!IsTerminal(order.State)) { Start(order); }
            }
        }

        internal bool Cancel(COrderDescription desc, bool pendingOnly)
        {
            Order order;
            lock (_gate) { order = Find(desc.OrderId); }
            if (order == null || IsTerminal(order.State) || (pendingOnly && order.State != "QUEUED")) { return false; }
            order.CancelRequested = true;
            order.Wake.Set();
            if (!order.Running) { Deliver(order, "CANCELLED", order.Percent, "", null, null); }
            return true;
        }

        internal void StopListening(COrderDescription desc)
        {
            lock (_gate)
            {
                Order order;
                if (desc != null && _orders.TryGetValue(desc.OrderId ?? "", out order)) { order.Listener = null; }
            }
        }

        internal int RunningCount()
        {
            lock (_gate) { return _orders.Values.Count(o => o.Running); }
        }

        /// <summary>The client went away: the publisher stops; durable orders wait for recovery.</summary>
        internal void Stop()
        {
            _stopped = true;
            lock (_gate) { foreach (Order order in _orders.Values) { order.Wake.Set(); } }
        }

        /// <summary>Waits one step of the publisher, then reports the progress. False when the
        /// order was cancelled (reported here) or the server stopped.</summary>
        internal bool Step(Order order, int percent, string operation)
        {
            order.Wake.WaitOne(Pace());
            if (_stopped) { return false; }
            if (order.CancelRequested)
            {
                Deliver(order, "CANCELLED", order.Percent, operation, null, null);
                return false;
            }
            Deliver(order, "IN_PROCESS", percent, operation, null, null);
            return true;
        }

        /// <summary>Raises an error dialog for the order, then reports it failed.</summary>
        internal void Fail(Order order, string operation, string code, string message)
        {
            if (_stopped) { return; }
            CServerManager.RaiseAlert(order.OrderId, "Order failed", order.IsProduction ? ProductionServerId : ImageServerId, message);
            Deliver(order, "IN_PROCESS", order.Percent, operation, null, null);
            Deliver(order, "FAILED", order.Percent, operation, code, message);
        }

        internal bool Complete(Order order, string operation)
        {
            if (_stopped) { return false; }
            Deliver(order, "COMPLETED", 100, operation, null, null);
            return true;
        }

        private void Start(Order order)
        {
            lock (_gate)
            {
                if (order.Running || _stopped) { return; }
                order.Running = true;
            }
            var worker = new Thread(() =>
            {
                try { if (order.IsProduction) { Publisher.Produce(this, order); } else { Publisher.Image(this, order); } }
                catch (global::System.Exception e) { Fail(order, "", "INTERNAL_ERROR", e.Message); }
                finally { order.Running = false; }
            }) { IsBackground = true, Name = "Rimage stand-in " + order.OrderId };
            worker.Start();
        }

        private void Deliver(Order order, string state, int percent, string operation, string code, string message)
        {
            IOrderStatusListener listener, client;
            string xml;
            lock (_gate)
            {
                // Progress never goes back, e.g. while an order resumed after a restart catches up.
                if (IsTerminal(order.State) || (!IsTerminal(state) && percent < order.Percent)) { return; }
                order.State = state;
                order.Percent = percent;
                xml = StatusXml(order, state, percent, operation, code, message);
                order.LastStatus = xml;
                if (order.Durable) { File.WriteAllText(StatusFile(order.OrderId), xml); }
                listener = order.Listener;
                client = ClientListener;
            }
            if (listener != null) { Notify(listener, xml); }
            if (client != null && client != listener) { Notify(client, xml); }
        }

        private static void Notify(IOrderStatusListener listener, string xml)
        {
            try { listener.OnStatus(xml); }
            catch (global::System.Exception) { }
        }

        private static string StatusXml(Order order, string state, int percent, string operation, string code, string message)
        {
            var text = new StringWriter(CultureInfo.InvariantCulture);
            using (var w = XmlWriter.Create(text, new XmlWriterSettings { OmitXmlDeclaration = true }))
            {
                w.WriteStartElement(order.IsProduction ? "ProductionOrderStatus" : "ImageOrderStatus");
                w.WriteAttributeString("OrderId", order.OrderId);
                w.WriteAttributeString("ClientId", order.ClientId);
                w.WriteAttributeString("ServerId", order.IsProduction ? ProductionServerId : ImageServerId);
                w.WriteStartElement("Status");
                w.WriteAttributeString("State", state);
                w.WriteAttributeString("PercentCompleted", percent.ToString(CultureInfo.InvariantCulture));
                w.WriteAttributeString(order.IsProduction ? "Stage" : "CurrentOperation", operation);
                if (code != null) { w.WriteAttributeString("ErrorCode", code); }
                if (message != null) { w.WriteAttributeString("ErrorMessage", message); }
                w.WriteEndElement();
                w.WriteEndElement();
            }
            return text.ToString();
        }

        /// <summary>An order of this client from memory, else from disk; null when unknown.</summary>
        private Order Find(string orderId)
        {
            Order order;
            if (orderId == null) { return null; }
            if (_orders.TryGetValue(orderId, out order)) { return order; }
            if (!File.Exists(OrderFile(orderId))) { return null; }
            string xml = File.ReadAllText(OrderFile(orderId));
            XmlElement root = Parse(xml);
            order = new Order
            {
                OrderId = orderId, ClientId = root.GetAttribute("ClientId"), Xml = xml, Root = root,
                IsProduction = root.Name == "ProductionOrder", Durable = true
            };
            if (File.Exists(StatusFile(orderId)))
            {
                order.LastStatus = File.ReadAllText(StatusFile(orderId));
                XmlElement status = Parse(order.LastStatus)["Status"];
                order.State = status.GetAttribute("State");
                order.Percent = int.Parse(status.GetAttribute("PercentCompleted"), CultureInfo.InvariantCulture);
            }
            _orders[orderId] = order;
            return order;
        }

        internal static XmlElement Parse(string xml)
        {
            var doc = new XmlDocument { XmlResolver = null };
            try
            {
                using (var reader = XmlReader.Create(new StringReader(xml),
                    new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null }))
                { doc.Load(reader); }
            }
            catch (XmlException e) { throw new CBaseException("The order is not well-formed XML: " + e.Message); }
            XmlElement root = doc.DocumentElement;
            if (root.Name != "ImageOrder" && root.Name != "ProductionOrder" &&
                root.Name != "ImageOrderStatus" && root.Name != "ProductionOrderStatus")
            { throw new CBaseException("Unknown order type: " + root.Name); }
            return root;
        }

        internal static bool IsTerminal(string state)
        {
            return state == "COMPLETED" || state == "FAILED" || state == "CANCELLED";
        }

        private static int Pace()
        {
            int ms;
            return int.TryParse(Environment.GetEnvironmentVariable("RIMAGE_STANDIN_STEP_MS"), out ms) && ms >= 0 ? ms : 250;
        }

        private string OrderFile(string orderId) { return Path.Combine(_folder, FileName(orderId) + ".order.xml"); }
        private string StatusFile(string orderId) { return Path.Combine(_folder, FileName(orderId) + ".status.xml"); }

        internal static string FileName(string name)
        {
            char[] bad = Path.GetInvalidFileNameChars().Concat(new[] { '\\', '/', ':' }).ToArray();
            return new string(name.Select(c => bad.Contains(c) ? '_' : c).ToArray());
        }
    }
}
