// Stand-in for the Rimage imaging server and publisher (the disc robot), run in this process.
// An image order builds an ISO 9660 image of its source folders (DiscUtils) at the output path
// the order names. A production order "records" the image on each copy and "prints" its label:
// each finished order is written as a record of its discs to <state folder>/Published/<OrderId>.txt.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using DiscUtils.Iso9660;

namespace Rimage.Client.Api
{
    internal static class Publisher
    {
        internal static void Image(MessagingServer server, Order order)
        {
            XmlElement root = order.Root;
            List<string> sources = root.GetElementsByTagName("ParentFolder").Cast<XmlElement>()
                .Select(e => e.GetAttribute("ParentFolderPath")).ToList();
            XmlElement output = root["Output"];
            string image = output.GetAttribute("ImageFile");
            bool overwrite = root["Controls"] != null && root["Controls"].GetAttribute("Overwrite") == "true";
            string volume = root["VolumeName"] == null ? "" : root["VolumeName"].GetAttribute("VolName");

            if (!server.Step(order, 5, "Reading source")) { return; }
            string missing = sources.FirstOrDefault(s => !Directory.Exists(s));
            if (sources.Count == 0 || missing != null)
            {
                server.Fail(order, "Reading source", "SOURCE_NOT_FOUND", "Source folder not found: " + missing);
                return;
            }
            string folder = Path.GetDirectoryName(Path.GetFullPath(image));
            if (!Directory.Exists(folder))
            {
                server.Fail(order, "Reading source", "OUTPUT_FOLDER_NOT_FOUND", "Output folder not found: " + folder);
                return;
            }
            if (File.Exists(image) && !overwrite)
            {
                server.Fail(order, "Reading source", "IMAGE_EXISTS", "Image file exists: " + image);
                return;
            }

            if (!server.Step(order, 40, "Building image")) { return; }
            string temp = image + ".part";
            try
            {
                var builder = new CDBuilder
                {
                    UseJoliet = root.GetElementsByTagName("PCMACFormat").Cast<XmlElement>().Any(f => f.GetAttribute("Joliet") == "true"),
                    VolumeIdentifier = new string(volume.ToUpperInvariant().Select(c => char.IsLetterOrDigit(c) && c < 128 ? c : '_').Take(32).ToArray())
                };
                foreach (string source in sources) { AddFolder(builder, source, ""); }
                builder.Build(temp);
            }
            catch (global::System.Exception e)
            {
                File.Delete(temp);
                server.Fail(order, "Building image", "IMAGE_BUILD_FAILED", e.Message);
                return;
            }

            if (!server.Step(order, 90, "Verifying image")) { File.Delete(temp); return; }
            File.Delete(image);
            File.Move(temp, image);
            server.Complete(order, "Done");
        }

        private static void AddFolder(CDBuilder builder, string folder, string prefix)
        {
            foreach (string dir in Directory.GetDirectories(folder))
            {
                string name = prefix + Path.GetFileName(dir);
                builder.AddDirectory(name);
                AddFolder(builder, dir, name + "\\");
            }
            foreach (string file in Directory.GetFiles(folder))
            {
                builder.AddFile(prefix + Path.GetFileName(file), file);
            }
        }

        internal static void Produce(MessagingServer server, Order order)
        {
            XmlElement root = order.Root;
            string media = root["Media"] == null ? "" : root["Media"].GetAttribute("Type");
            int copies;
            if (!int.TryParse(root.GetAttribute("Copies"), out copies) || copies < 1) { copies = 1; }
            XmlElement track = root.GetElementsByTagName("WriteTrack").Cast<XmlElement>().FirstOrDefault();
            string image = track == null ? "" : track.GetAttribute("Filename");
            XmlElement label = root.GetElementsByTagName("Label").Cast<XmlElement>().FirstOrDefault();

            if (!server.Step(order, 2, "WAITING")) { return; }
            long capacity = media == "CDR" ? 737280000L : media == "DVDR" ? 4700000000L : 0;
            if (capacity == 0)
            {
                server.Fail(order, "WAITING", "MEDIA_NOT_LOADED", "No media of type '" + media + "' is loaded.");
                return;
            }
            if (!File.Exists(image))
            {
                server.Fail(order, "RECORDING", "IMAGE_NOT_FOUND", "Image file not found: " + image);
                return;
            }
            long size = new FileInfo(image).Length;
            if (size > capacity)
            {
                server.Fail(order, "RECORDING", "MEDIA_TOO_SMALL", "The image does not fit on " + media + ".");
                return;
            }

            var record = new StringBuilder();
            record.AppendLine("OrderId=" + order.OrderId + " ClientId=" + order.ClientId);
            record.AppendLine("Media=" + media + " Copies=" + copies + " SimulateRecording=" + root.GetAttribute("SimulateRecording") +
                " SimulatePrinting=" + root.GetAttribute("SimulatePrinting"));
            using (var md5 = MD5.Create())
            using (var stream = File.OpenRead(image))
            { record.AppendLine("Image=" + image + " Bytes=" + size + " MD5=" + BitConverter.ToString(md5.ComputeHash(stream)).Replace("-", "")); }

            List<List<KeyValuePair<string, string>>> labels = null;
            string mergeFile = null;
            if (label != null)
            {
                string template = label.GetAttribute("Filename");
                XmlElement btw = label["BTW"];
                mergeFile = btw == null ? "" : btw.GetAttribute("Merge_Filename");
                if (!File.Exists(template))
                {
                    server.Fail(order, "PRINTING", "LABEL_NOT_FOUND", "Label template not found: " + template);
                    return;
                }
                if (mergeFile.Length > 0 && !File.Exists(mergeFile))
                {
                    server.Fail(order, "PRINTING", "MERGE_FILE_NOT_FOUND", "Merge file not found: " + mergeFile);
                    return;
                }
                labels = mergeFile.Length > 0
                    ? ReadMergeFile(mergeFile, btw.GetAttribute("MergeFileHasFieldNames") != "false")
                    : new List<List<KeyValuePair<string, string>>> { btw == null ? new List<KeyValuePair<string, string>>() :
                        btw.GetElementsByTagName("MergeRecord").Cast<XmlElement>()
                            .Select(m => new KeyValuePair<string, string>(m.GetAttribute("FieldName"), m.GetAttribute("FieldValue"))).ToList() };
                record.AppendLine("LabelTemplate=" + template);
            }

            for (int disc = 1; disc <= copies; disc++)
            {
                if (!server.Step(order, 5 + 90 * (2 * disc - 1) / (2 * copies), "RECORDING")) { return; }
                string line = "Disc " + disc + ": recorded";
                if (labels != null)
                {
                    if (!server.Step(order, 5 + 90 * disc / copies, "PRINTING")) { return; }
                    var fields = labels.Count == 0 ? new List<KeyValuePair<string, string>>() : labels[Math.Min(disc, labels.Count) - 1];
                    line += ", printed " + string.Join("; ", fields.Select(f => f.Key + "=" + f.Value));
                }
                record.AppendLine(line);
            }

            Directory.CreateDirectory(server.PublishedFolder);
            File.WriteAllText(Path.Combine(server.PublishedFolder, MessagingServer.FileName(order.OrderId) + ".txt"), record.ToString());
            if (!server.Complete(order, labels != null ? "PRINTING" : "RECORDING")) { return; }
            if (!string.IsNullOrEmpty(mergeFile) && label["BTW"].GetAttribute("DeleteMergeFileOnCompletion") == "true")
            { File.Delete(mergeFile); }
        }

        /// <summary>Rows of a CSV merge file (quoted fields, "" for a quote), one list a row.</summary>
        private static List<List<KeyValuePair<string, string>>> ReadMergeFile(string path, bool hasFieldNames)
        {
            var rows = new List<List<string>>();
            var row = new List<string>();
            var field = new StringBuilder();
            bool quoted = false;
            string text = File.ReadAllText(path);
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (quoted)
                {
                    if (c != '"') { field.Append(c); }
                    else if (i + 1 < text.Length && text[i + 1] == '"') { field.Append('"'); i++; }
                    else { quoted = false; }
                }
                else if (c == '"') { quoted = true; }
                else if (c == ',') { row.Add(field.ToString()); field.Clear(); }
                else if (c == '\n') { row.Add(field.ToString()); field.Clear(); rows.Add(row); row = new List<string>(); }
                else if (c != '\r') { field.Append(c); }
            }
            if (field.Length > 0 || row.Count > 0) { row.Add(field.ToString()); rows.Add(row); }
            List<string> names = hasFieldNames && rows.Count > 0 ? rows[0] : null;
            return rows.Skip(names == null ? 0 : 1).Select(r => r.Select((v, n) => new KeyValuePair<string, string>(
                names != null && n < names.Count ? names[n] : "Field" + (n + 1), v)).ToList()).ToList();
        }
    }
}
