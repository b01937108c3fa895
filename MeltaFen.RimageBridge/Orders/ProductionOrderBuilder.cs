/*
 * Renders a production order request as an indented XML string under a DOCTYPE that points at the
 * DTD file. ProductionOrderRequest holds the order values and an optional LabelRequest. Build
 * writes Media and Target, then a Record action for the image track, then a second Record action
 * that fixates the disc. Only when Label is set does it add a Label action, which takes its data
 * either from a merge file, such as the CSV LabelMergeFileWriter produces, or from inline merge
 * records.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Xml;

namespace MeltaFen.RimageBridge.Orders
{
    public sealed class ProductionOrderRequest
    {
        public string OrderId { get; set; }
        public string ClientId { get; set; }
        public string DtdPath { get; set; }
        public string MediaType { get; set; } = "CDR";
        /// <summary>
        /// Written unchanged into the Copies attribute, with no lower bound applied here.
        /// LabelMergeFileWriter.Build, by contrast, writes at least one data row.
        /// </summary>
        public int Copies { get; set; } = 1;
        public string ProductionCluster { get; set; }
        public string Priority { get; set; } = "Normal";
        public string ImageFilePath { get; set; }
        public bool SimulateRecording { get; set; }
        public bool SimulatePrinting { get; set; }
        public LabelRequest Label { get; set; }
    }

    public sealed class LabelRequest
    {
        public string TemplateFilePath { get; set; }
        public string MergeFilePath { get; set; }
        /// <summary>
        /// The default of true matches LabelMergeFileWriter.Build, whose first row holds the field
        /// names.
        /// </summary>
        public bool MergeFileHasFieldNames { get; set; } = true;
        public bool DeleteMergeFileOnCompletion { get; set; } = true;
        /// <summary>
        /// Used only when MergeFilePath is null or empty. Entries are written in the dictionary's
        /// enumeration order.
        /// </summary>
        public Dictionary<string, string> MergeFields { get; } = new Dictionary<string, string>();
    }

    /// <summary>
    /// ProductionOrder XML builder: Media, Target (Cluster, Server, Line),
    /// a Record action writing the image track, a Fixate action and, when
    /// requested, a Label action with either a merge file or inline merge
    /// records.
    /// </summary>
    public static class ProductionOrderBuilder
    {
        public static string Build(ProductionOrderRequest request)
        {
            // The StringWriter makes the XML declaration name utf-16. Disposing xw at the end of
            // the using block flushes all output before sw is read.
            var sw = new StringWriter(CultureInfo.InvariantCulture);
            var xw = new XmlTextWriter(sw)
            {
                Formatting = Formatting.Indented,
                Indentation = 2
            };
            using (xw)
            {
                xw.WriteStartDocument();
                // DtdPath must be non-empty, since Path.GetFullPath throws otherwise.
                xw.WriteDocType("ProductionOrder", null, DtdPathUtility.ToSystemUri(request.DtdPath), null);
                xw.WriteStartElement("ProductionOrder");
                xw.WriteAttributeString("OrderId", request.OrderId);
                xw.WriteAttributeString("ClientId", request.ClientId);
                xw.WriteAttributeString("Originator", request.ClientId);
                xw.WriteAttributeString("Priority", request.Priority);
                xw.WriteAttributeString("Copies", request.Copies.ToString(CultureInfo.InvariantCulture));
                // Booleans are written in lower case; bool.ToString would give True or False.
                xw.WriteAttributeString("SimulateRecording", request.SimulateRecording ? "true" : "false");
                xw.WriteAttributeString("SimulatePrinting", request.SimulatePrinting ? "true" : "false");
                xw.WriteStartElement("Media");
                xw.WriteAttributeString("Type", request.MediaType);
                xw.WriteAttributeString("Size", "120mm");
                xw.WriteEndElement();
                xw.WriteStartElement("Target");
                xw.WriteAttributeString("Cluster", request.ProductionCluster);
                xw.WriteAttributeString("Server", "ANY");
                xw.WriteAttributeString("Line", "ANY");
                xw.WriteEndElement();
                // Record action: write the image file as a Mode1 data track.
                xw.WriteStartElement("Action");
                xw.WriteStartElement("Record");
                xw.WriteStartElement("WriteTrack");
                xw.WriteAttributeString("Filename", request.ImageFilePath);
                xw.WriteStartElement("Data");
                xw.WriteAttributeString("Type", "Mode1");
                xw.WriteEndElement();
                xw.WriteEndElement();
                xw.WriteEndElement();
                xw.WriteEndElement();
                // Fixation is its own Action, placed after the write-track Action in the document.
                xw.WriteStartElement("Action");
                xw.WriteStartElement("Record");
                xw.WriteStartElement("Fixate");
                xw.WriteAttributeString("Type", "SAO");
                xw.WriteAttributeString("Final", "true");
                xw.WriteEndElement();
                xw.WriteEndElement();
                xw.WriteEndElement();
                if (request.Label != null)
                {
                    xw.WriteStartElement("Action");
                    xw.WriteStartElement("Label");
                    xw.WriteAttributeString("Filename", request.Label.TemplateFilePath);
                    xw.WriteStartElement("BTW");
                    // A non-empty merge file path wins, and MergeFields are then not written at
                    // all. For example, a set MergeFilePath with two MergeFields gives a BTW
                    // element with three attributes and no MergeRecord children.
                    if (!string.IsNullOrEmpty(request.Label.MergeFilePath))
                    {
                        xw.WriteAttributeString("Merge_Filename", request.Label.MergeFilePath);
                        xw.WriteAttributeString("MergeFileHasFieldNames", request.Label.MergeFileHasFieldNames ? "true" : "false");
                        xw.WriteAttributeString("DeleteMergeFileOnCompletion", request.Label.DeleteMergeFileOnCompletion ? "true" : "false");
                    }
                    else
                    {
                        // An empty MergeFields leaves BTW with no children, and a null value
                        // becomes an empty FieldValue.
                        foreach (var field in request.Label.MergeFields)
                        {
                            xw.WriteStartElement("MergeRecord");
                            xw.WriteAttributeString("FieldName", field.Key);
                            xw.WriteAttributeString("FieldValue", field.Value ?? string.Empty);
                            xw.WriteEndElement();
                        }
                    }
                    // Closes BTW, Label and the Action in turn; the next EndElement closes
                    // ProductionOrder.
                    xw.WriteEndElement();
                    xw.WriteEndElement();
                    xw.WriteEndElement();
                }
                xw.WriteEndElement();
                xw.WriteEndDocument();
            }
            return sw.ToString();
        }
    }
}
