/*
 * Renders an image order request as an indented XML string. ImageOrderRequest carries the per-job
 * values, and Build writes them under a DOCTYPE whose SYSTEM identifier points at the DTD file,
 * adding fixed format, output and control settings. The result is plain text, which DtdValidator
 * can check offline against that same DTD.
 */
using System.Globalization;
using System.IO;
using System.Xml;

namespace MeltaFen.RimageBridge.Orders
{
    public sealed class ImageOrderRequest
    {
        public string OrderId { get; set; }
        public string ClientId { get; set; }
        public string DtdPath { get; set; }
        public string ImageCluster { get; set; }
        public string SourceDirectory { get; set; }
        public string OutputImagePath { get; set; }
        public string VolumeLabel { get; set; }
        public string Priority { get; set; } = "Normal";
    }

    /// <summary>
    /// ImageOrder XML builder: an ISO level 2 image of the source folder,
    /// written to the output image file with an MD5 checksum.
    /// </summary>
    public static class ImageOrderBuilder
    {
        /// <summary>
        /// DtdPath must be set, since Path.GetFullPath throws on null or empty. A relative path is
        /// made absolute against the process's current directory, so the URI depends on where the
        /// process runs.
        /// </summary>
        public static string Build(ImageOrderRequest request)
        {
            // Because the target is a StringWriter, the XML declaration written by
            // WriteStartDocument names utf-16 as the encoding.
            var sw = new StringWriter(CultureInfo.InvariantCulture);
            var xw = new XmlTextWriter(sw)
            {
                Formatting = Formatting.Indented,
                Indentation = 2
            };
            // Disposing the writer at the end of this block flushes everything into sw.
            // sw.ToString is read only after the block, so the closing tags are included.
            using (xw)
            {
                xw.WriteStartDocument();
                xw.WriteDocType("ImageOrder", null, DtdPathUtility.ToSystemUri(request.DtdPath), null);
                xw.WriteStartElement("ImageOrder");
                xw.WriteAttributeString("OrderId", request.OrderId);
                xw.WriteAttributeString("ClientId", request.ClientId);
                // Originator repeats ClientId; the request carries no separate originator value.
                xw.WriteAttributeString("Originator", request.ClientId);
                xw.WriteAttributeString("Priority", request.Priority);
                xw.WriteStartElement("Target");
                xw.WriteAttributeString("Cluster", request.ImageCluster);
                xw.WriteAttributeString("Server", "ANY");
                xw.WriteEndElement();
                xw.WriteStartElement("Format");
                xw.WriteStartElement("PCMACFormat");
                xw.WriteAttributeString("ISO", "2");
                xw.WriteAttributeString("Apple", "none");
                xw.WriteAttributeString("Joliet", "false");
                xw.WriteAttributeString("Rockridge", "false");
                xw.WriteEndElement();
                xw.WriteEndElement();
                xw.WriteStartElement("Source");
                xw.WriteStartElement("ParentFolder");
                xw.WriteAttributeString("ParentFolderPath", request.SourceDirectory);
                xw.WriteEndElement();
                xw.WriteEndElement();
                xw.WriteStartElement("Output");
                xw.WriteAttributeString("ImageFile", request.OutputImagePath);
                xw.WriteAttributeString("Type", "Normal");
                xw.WriteAttributeString("Size", "0");
                xw.WriteAttributeString("ImageCheckSum", "MD5");
                xw.WriteEndElement();
                xw.WriteStartElement("VolumeName");
                xw.WriteAttributeString("VolName", request.VolumeLabel);
                xw.WriteEndElement();
                xw.WriteStartElement("Controls");
                xw.WriteAttributeString("Overwrite", "true");
                xw.WriteAttributeString("WaitForSpace", "-1");
                xw.WriteEndElement();
                // Closes ImageOrder. Target, Format, Source, Output, VolumeName and Controls sit
                // directly under it, in that order.
                xw.WriteEndElement();
                xw.WriteEndDocument();
            }
            return sw.ToString();
        }
    }
}
