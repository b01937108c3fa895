using System.Text.RegularExpressions;

namespace MeltaFen.RimageBridge.Orders
{
    /// <summary>
    /// The <c>FieldValue</c> attribute of a MergeField action can contain
    /// patient identifiers (name, MRN, date of birth, study description, etc.).
    ///
    /// This class redacts the value of every <c>FieldValue="..."</c> attribute in order XML,
    /// before the XML text is handed to the logger. Redaction is a diagnostics
    /// convenience and NOT an encryption at rest.
    /// </summary>
    public static class XmlRedaction
    {
        /// <summary>
        /// The value pattern stops at the first double quote and only matches double-quoted
        /// attributes.
        /// </summary>
        private static readonly Regex FieldValuePattern = new Regex(
            "(FieldValue=\")[^\"]*(\")",
            RegexOptions.Compiled);

        /// <summary>
        /// Each value becomes *** while the attribute name and quotes stay, so the XML keeps its
        /// shape.
        /// </summary>
        public static string RedactMergeFieldValues(string xml) =>
            FieldValuePattern.Replace(xml, "$1***$2");
    }
}
