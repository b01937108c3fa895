using System;
using System.IO;
using MeltaFen.RimageBridge.Configuration;
using MeltaFen.RimageBridge.Logging;

namespace MeltaFen.RimageBridge.Orders
{
    /// <summary>
    /// Builds the small, clearly-labelled, patient-data-free source media used for
    /// Rimage Read-Only-Test integration runs.
    ///
    /// This class produces plain-text placeholder files (DICOM-DIR-shaped names are included
    /// purely so the on-disc folder looks realistic in Rimage's UI, but their content is test
    /// content, not valid DICOM) inside the configured source-media directory.
    /// </summary>
    public static class TestDataSeeder
    {
        /// <summary>
        /// This is a fixed path on the Production Server machine; if the file is missing, labels
        /// are skipped instead of failing.
        /// </summary>
        private const string ShippedLabelTemplate =
            @"C:\Program Files (x86)\Rimage\Production Server\PSJpegLabelTemplate.btw";

        /// <summary>
        /// Ensures <paramref name="settings"/>.<see cref="RimageWorkflowSettings.SourceMediaDirectory"/>
        /// exists and contains a small set of harmless test files.
        /// </summary>
        public static void EnsureTestSourceMedia(RimageWorkflowSettings settings, ILogger log)
        {
            string root = settings.SourceMediaDirectory;
            string imagesDir = Path.Combine(root, "IMAGES");
            // CreateDirectory also creates the root and does nothing if it already exists.
            Directory.CreateDirectory(imagesDir);

            // Existing files are left alone, so the text only takes effect in an empty directory.
            WriteIfMissing(Path.Combine(root, "README.TXT"),
                "MeltaFen Rimage integration - test media." + Environment.NewLine +
                "This directory contains only harmless placeholder files." + Environment.NewLine +
                "No patient data. Generated for ImageOrder testing during implementation phase 2.");

            // Minimal DICOMDIR-shaped entry purely so "created media" looks structurally plausible
            // in Rimage's UI; contents are human-readable test text, NOT a real DICOMDIR file.
            WriteIfMissing(Path.Combine(root, "DICOMDIR.TXT"),
                "PLACEHOLDER - simulates presence of a DICOMDIR entry on a real DICOM CD/DVD.");

            WriteIfMissing(Path.Combine(root, "REPORT.TXT"),
                "PLACEHOLDER - simulates a study report file.");

            WriteIfMissing(Path.Combine(imagesDir, "TEST0001.TXT"), "PLACEHOLDER test file 1 - not real DICOM pixel data.");
            WriteIfMissing(Path.Combine(imagesDir, "TEST0002.TXT"), "PLACEHOLDER test file 2 - not real DICOM pixel data.");

            log.Info($"Test source media ready: {root}");
        }

        /// <summary>
        /// Returns the path to a test-safe label template for ProductionOrder label actions.
        ///
        /// Reuses the template shipped on the Rimage machine:
        /// <c>C:\Program Files (x86)\Rimage\Production Server\PSJpegLabelTemplate.btw</c>.
        ///
        /// Returns one of:
        ///   - the cached copy at <see cref="RimageWorkflowSettings.TestLabelTemplatePath"/> (copied from the shipped template),
        ///   - or null if the shipped template is not available, in which case the caller should submit a ProductionOrder WITHOUT a label.
        /// </summary>
        public static string EnsureTestLabelTemplate(RimageWorkflowSettings settings, ILogger log)
        {
            string dest = settings.TestLabelTemplatePath;
            // An existing cached copy is returned without comparing it to the shipped template, so
            // later changes to that template are not picked up.
            if (File.Exists(dest)) return dest;

            if (!File.Exists(ShippedLabelTemplate))
            {
                log.Warn($"Shipped label template not found: {ShippedLabelTemplate}");
                return null;
            }

            // With overwrite false, the copy throws if the file appears between the exists check
            // and this line.
            File.Copy(ShippedLabelTemplate, dest, overwrite: false);
            log.Info($"Copied shipped label template '{ShippedLabelTemplate}' -> '{dest}'");
            return dest;
        }

        private static void WriteIfMissing(string path, string content)
        {
            // The check and write are not atomic; two seeders running at once can both write the
            // same file.
            if (!File.Exists(path)) File.WriteAllText(path, content);
        }
    }
}
