using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Xml.Schema;

namespace MeltaFen.RimageBridge.Orders
{
    public sealed class DtdValidationResult
    {
        public bool IsValid { get; set; }
        public List<string> Messages { get; } = new List<string>();
    }

    /// <summary>
    /// Offline DTD validation of an order document. The order's SYSTEM
    /// identifier is an absolute file URI to the DTD, resolved by a plain
    /// XmlUrlResolver.
    /// </summary>
    public static class DtdValidator
    {
        public static DtdValidationResult Validate(string xml)
        {
            // The result starts valid and only error events or a parse failure clear the flag.
            var result = new DtdValidationResult { IsValid = true };
            var settings = new XmlReaderSettings
            {
                DtdProcessing = DtdProcessing.Parse,
                ValidationType = ValidationType.DTD,
                XmlResolver = new XmlUrlResolver()
            };
            // With a handler attached, validation problems are reported here and not thrown, so
            // one run collects all of them.
            settings.ValidationEventHandler += (sender, e) =>
            {
                result.Messages.Add(string.Format("{0}: {1}", e.Severity, e.Message));
                // Every message is recorded; only errors fail validation.
                if (e.Severity == XmlSeverityType.Error) result.IsValid = false;
            };
            try
            {
                // Reading to the end is what validates; the DTD is loaded from the SYSTEM URI, so
                // a missing DTD file fails here.
                using (var reader = XmlReader.Create(new StringReader(xml), settings))
                    while (reader.Read()) { }
            }
            catch (XmlException ex)
            {
                // Malformed XML stops the read at the first fault, so any messages after that
                // point are not collected.
                result.IsValid = false;
                result.Messages.Add("XmlException: " + ex.Message);
            }
            return result;
        }
    }
}
