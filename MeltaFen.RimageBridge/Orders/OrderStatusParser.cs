/*
 * Turns one status XML message into a RimageOrderStatus by scanning its elements in document
 * order. The root element sets Kind and the ids, and the Status element fills the state, progress
 * and error fields. Malformed XML throws XmlException out of Parse, and OrderStatusListenerAdapter
 * catches and logs it.
 */
using System.IO;
using System.Xml;

namespace MeltaFen.RimageBridge.Orders
{
    public static class OrderStatusParser
    {
        public static RimageOrderStatus Parse(string xml)
        {
            var status = new RimageOrderStatus { RawXml = xml };
            // DTD processing is set to Ignore, so a DOCTYPE in the message is skipped without
            // loading the DTD it names, and nothing is validated.
            var settings = new XmlReaderSettings
            {
                ValidationType = ValidationType.None,
                IgnoreWhitespace = true,
                DtdProcessing = DtdProcessing.Ignore
            };
            using (var stringReader = new StringReader(xml))
            using (var reader = XmlReader.Create(stringReader, settings))
            {
                while (reader.Read())
                {
                    if (reader.NodeType != XmlNodeType.Element) continue;
                    // Elements with other names are passed over. A repeated element overwrites the
                    // earlier values, and a missing attribute leaves its property null.
                    switch (reader.Name)
                    {
                        case "ImageOrderStatus":
                            status.Kind = RimageOrderKind.Image;
                            status.ServerId = reader.GetAttribute("ServerId");
                            status.OrderId = reader.GetAttribute("OrderId");
                            status.ClientId = reader.GetAttribute("ClientId");
                            break;
                        case "ProductionOrderStatus":
                            status.Kind = RimageOrderKind.Production;
                            status.ServerId = reader.GetAttribute("ServerId");
                            status.OrderId = reader.GetAttribute("OrderId");
                            status.ClientId = reader.GetAttribute("ClientId");
                            break;
                        case "Status":
                            status.State = reader.GetAttribute("State");
                            status.PercentCompleted = reader.GetAttribute("PercentCompleted");
                            status.ErrorCode = reader.GetAttribute("ErrorCode");
                            status.ErrorMessage = reader.GetAttribute("ErrorMessage");
                            // Relies on the root element having been read first. Any Kind other
                            // than Image, including the default before a root is seen, stores
                            // Stage and leaves CurrentOperation null.
                            if (status.Kind == RimageOrderKind.Image)
                                status.CurrentOperation = reader.GetAttribute("CurrentOperation");
                            else
                                status.Stage = reader.GetAttribute("Stage");
                            break;
                    }
                }
            }
            return status;
        }
    }
}
