using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using MeltaFen.RimageBridge.Queue;

namespace MeltaFen.RimageBridge.Orders
{
    /// <summary>
    /// Builds and atomically writes a label merge CSV file, which the
    /// service writes before submitting the ProductionOrder.
    /// </summary>
    public static class LabelMergeFileWriter
    {
        // UTF-8 encoding with BOM: the default encoding of merge files.
        public static readonly UTF8Encoding MergeFileEncoding = new UTF8Encoding(true);

        /// <summary>
        /// Renders the merge file content: a field name row (CSV-quoted),
        /// then <paramref name="copies"/> data rows (CSV-quoted, at least
        /// one), each row ended by CRLF.
        /// </summary>
        public static string Build(IEnumerable<KeyValuePair<string, string>> fields, int copies)
        {
            // The fields are materialized once so that the header and value rows follow the same
            // order.
            var fieldList = fields.ToList();
            // A copies value of 0 or less still writes one data row.
            int rows = Math.Max(1, copies);
            var builder = new StringBuilder();
            builder.Append(string.Join(",", fieldList.Select(f => QuoteCsvField(f.Key))));
            builder.Append("\r\n");
            // Every data row is identical. For example, copies 3 with fields A=1 gives "\"A\"\r\n"
            // followed by "\"1\"\r\n" three times.
            string valueRow = string.Join(",", fieldList.Select(f => QuoteCsvField(f.Value ?? string.Empty)));
            for (int i = 0; i < rows; i++)
            {
                builder.Append(valueRow);
                builder.Append("\r\n");
            }
            return builder.ToString();
        }

        /// <summary>
        /// Atomically writes the merge file.
        /// </summary>
        public static void WriteAtomic(string path, IEnumerable<KeyValuePair<string, string>> fields, int copies, Encoding encoding = null)
        {
            string csv = Build(fields, copies);
            // When no encoding is given, the merge file is written as UTF-8 with a BOM.
            AtomicFileIO.WriteAtomicWithEncoding(path, csv, encoding ?? MergeFileEncoding);
        }

        // Every merge field and row value is quoted so that no value is read
        // as a number. Embedded quotes are doubled, otherwise the value is
        // written verbatim.
        private static string QuoteCsvField(string value)
        {
            // For example, say "hi" becomes "say ""hi""" inside quotes; commas and line breaks are
            // kept inside the quotes.
            return "\"" + value.Replace("\"", "\"\"") + "\"";
        }
    }
}
