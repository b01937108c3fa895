using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Globalization;
using System.Linq;

namespace MeltaFen.RimageBridge.SessionData
{
    /// <summary>
    /// Derives the CD/DVD label's patient/study summary fields for a given finalized
    /// MediaNumber from session.db. Pure read-only queries (no writes) - the disc series/session
    /// must already exist; this never modifies any A4Disc snapshot/composition data.
    /// </summary>
    public static class MultiPatientLabelFieldsBuilder
    {
        /// <summary>Max distinct patient names listed individually in PatientSummary before falling back
        /// to "+ N more" wording, so the printed label stays a sane preview.</summary>
        public const int MaxPatientSummaryNames = 10;

        /// <summary>Reads media/patient/study composition for a single finalized disc and derives the
        /// label fields (DiscNumber, DiscCount, PatientCount, StudyCount, PatientSummary,
        /// StudySummary, ...). Read-only - all queries are SELECTs.
        ///
        /// Patient/Study/Media mapping caveat: session.db's Patients.MediaNumber is only a
        /// representative medium for a patient, so "patients on this medium" are resolved via
        /// MediaInstances/Instances (instance-level) instead, and any mismatch is reported as a
        /// warning.</summary>
        public static MultiPatientLabelResult Build(string sessionDbPath, int mediaNumber, string institutionNameOverride)
        {
            // The using block disposes the session database on every exit path, including the
            // fail-fast throws below.
            using (DcmSessionDatabase session = new DcmSessionDatabase(sessionDbPath))
            {
                // --- SessionInfo row (exactly one row in practice; fail-fast if missing) ---
                DataTable sessionInfo = session.Query(
                    "SELECT JobId, CreatedAt, GroupMode FROM SessionInfo LIMIT 1");
                if (sessionInfo.Rows.Count == 0)
                {
                    throw new InvalidOperationException("session.db has no SessionInfo row.");
                }
                // LIMIT 1 means any extra SessionInfo rows are ignored; only the first row drives
                // JobId, GroupMode and CreatedAt.
                var siRow = sessionInfo.Rows[0];
                int jobId = Convert.ToInt32(siRow["JobId"], CultureInfo.InvariantCulture);
                string groupMode = Convert.ToString(siRow["GroupMode"]) ?? "";
                // CreatedAt is parsed with the invariant culture, so the stored text must be in an
                // invariant-parseable form or this throws FormatException.
                DateTime createdAt = DateTime.Parse(Convert.ToString(siRow["CreatedAt"])!, CultureInfo.InvariantCulture);

                // --- disc_count = total number of media actually written (all discs of the session,
                // not just this one) ---
                DataTable mediaRows = session.Query("SELECT MediaNumber FROM Media ORDER BY MediaNumber");
                // DiscCount counts every Media row of the session, e.g. rows 1, 2, 3 give
                // DiscCount 3 whichever disc is being labelled.
                var allDiscs = mediaRows.Rows.Cast<DataRow>()
                    .Select(r => Convert.ToInt32(r["MediaNumber"], CultureInfo.InvariantCulture))
                    .ToList();
                int discCount = allDiscs.Count;

                var result = new MultiPatientLabelResult();
                // A MediaNumber absent from Media is rejected before any composition work, listing
                // the known numbers to aid diagnosis.
                if (!allDiscs.Contains(mediaNumber))
                {
                    throw new InvalidOperationException(
                        $"MediaNumber {mediaNumber} not found in session.db Media table (known: {string.Join(",", allDiscs)}).");
                }

                // --- Resolve this medium's studies (and from them, its patients) via
                // MediaInstances -> Instances.StudyInstanceUID (DISTINCT: a study can contribute
                // many instances, but appears once in Studies) ---
                var studyRows = session.Query(
                    @"
                    SELECT DISTINCT s.StudyInstanceUID, s.PatientKey, s.Modality
                    FROM Studies s
                    WHERE s.StudyInstanceUID IN (
                        SELECT i.StudyInstanceUID
                        FROM Instances i
                        INNER JOIN MediaInstances mi ON mi.SOPInstanceUID = i.SOPInstanceUID
                        WHERE mi.MediaNumber = @media
                    )",
                    ("@media", mediaNumber));

                // Ordinal comparison keeps PatientKey matching exact, so keys differing only in
                // case count as different patients.
                var distinctPatientKeys = new HashSet<string>(StringComparer.Ordinal);
                foreach (DataRow r in studyRows.Rows)
                {
                    string pkey = Convert.ToString(r["PatientKey"])!;
                    distinctPatientKeys.Add(pkey);
                    // This assignment is overwritten further down by the fully populated
                    // composition.
                    result.Composition = result.Composition ?? new MediaComposition();
                }

                // Build composition record directly (replaces the placeholder above).
                var composition = new MediaComposition
                {
                    JobId = jobId,
                    GroupMode = groupMode,
                    CreatedAt = createdAt,
                    MediaNumber = mediaNumber,
                    DiscCount = discCount
                };
                // A medium whose instances match no Studies row yields zero studies and zero
                // patients here, not an exception.
                foreach (DataRow r in studyRows.Rows)
                {
                    composition.Studies.Add((
                        Convert.ToString(r["StudyInstanceUID"])!,
                        Convert.ToString(r["Modality"]) ?? ""));
                }

                // Patients backing those studies (session.db has its own Patients table keyed by
                // PatientKey).
                DataTable patientRows = session.Query(
                    "SELECT PatientKey, PatientID, PatientName, MediaNumber FROM Patients");
                var patientList = new List<(string PatientId, string PatientName)>();
                var declaredMediaByPatientKey = new Dictionary<string, int>(StringComparer.Ordinal);
                // Every Patients row is read, not just this medium's, so the declared MediaNumber
                // of each resolved key is available for the mismatch check.
                foreach (DataRow r in patientRows.Rows)
                {
                    string pkey = Convert.ToString(r["PatientKey"])!;
                    // If a PatientKey repeats in Patients, the last row's MediaNumber wins.
                    declaredMediaByPatientKey[pkey] = Convert.ToInt32(r["MediaNumber"], CultureInfo.InvariantCulture);
                    // Only patients with a study on this medium make it onto the label, whatever
                    // their declared MediaNumber.
                    if (distinctPatientKeys.Contains(pkey))
                    {
                        patientList.Add((Convert.ToString(r["PatientID"])!, Convert.ToString(r["PatientName"])!));
                    }
                }

                composition.Patients.AddRange(patientList);
                result.Composition = composition;

                // Mapping-anomaly warning: a patient whose studies we just resolved belong on this
                // medium, but whose Patients.MediaNumber row points to a DIFFERENT medium - recorded
                // so the anomaly is visible rather than silently dropped/over-attributed.
                foreach (string pkey in distinctPatientKeys)
                {
                    // A resolved key with no Patients row gets no warning here; it simply falls
                    // out of patientList.
                    if (declaredMediaByPatientKey.TryGetValue(pkey, out int declaredMedia) &&
                        declaredMedia != mediaNumber)
                    {
                        result.Warnings.Add(
                            $"Patient '{pkey}' has at least one study instance on MediaNumber={mediaNumber} " +
                            $"but Patients.MediaNumber declares {declaredMedia} - used the instance-level (MediaInstances) result.");
                    }
                }

                // --- Derived label fields ---
                string patientSummary = BuildPatientSummary(patientList, out int shownCount, out int omittedCount);
                string studySummary = BuildStudySummary(composition.Studies.Select(s => s.Modality));

                // PatientCount counts Patients rows, before BuildPatientSummary removes duplicate
                // PatientIDs, so it can exceed the number of names shown.
                result.Fields["PatientCount"] = patientList.Count.ToString(CultureInfo.InvariantCulture);
                result.Fields["StudyCount"] = composition.Studies.Count.ToString(CultureInfo.InvariantCulture);
                result.Fields["DiscNumber"] = mediaNumber.ToString(CultureInfo.InvariantCulture);
                result.Fields["DiscCount"] = discCount.ToString(CultureInfo.InvariantCulture);
                // The dd/MM/yyyy format is fixed and culture-independent, so the label looks the
                // same on every host.
                result.Fields["CreatedDate"] = createdAt.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture);
                // Institution/hospital name: session.db has no canonical per-job institution field
                // (Profiles.HtmlOrganisation is branding, not a clinical institution), so the value
                // comes only from the --institution override.
                result.Fields["InstitutionName"] = institutionNameOverride ?? string.Empty;

                result.Fields["JobId"] = jobId.ToString(CultureInfo.InvariantCulture);
                result.Fields["PatientSummary"] = patientSummary;
                result.Fields["StudySummary"] = studySummary;

                // Both null and empty overrides leave InstitutionName empty and raise this
                // warning.
                if (string.IsNullOrEmpty(institutionNameOverride))
                {
                    result.Warnings.Add(
                        "InstitutionName: no canonical institution/hospital field exists in session.db " +
                        "(Profiles.HtmlOrganisation is MeltaFen/reseller branding, not a per-job clinical " +
                        "institution) - left empty; supply --institution explicitly if a value is required.");
                }

                // Truncation is reported as a warning, not an error, so the label is still
                // produced.
                if (omittedCount > 0)
                {
                    result.Warnings.Add(
                        $"PatientSummary truncated: showing {shownCount} of {patientList.Count} patients " +
                        $"(limit={MaxPatientSummaryNames}).");
                }

                return result;
            }
        }

        /// <summary>
        /// Entries sharing a PatientID are collapsed to the first one, then ordered by PatientID
        /// rather than by name, so the order is stable.
        /// </summary>
        private static string BuildPatientSummary(List<(string PatientId, string PatientName)> patients, out int shownCount, out int omittedCount)
        {
            // De-dupe by PatientID, format each DICOM PatientName for a human-readable label line,
            // and cap the displayed list for label-length sanity.
            var names = patients
                .GroupBy(p => p.PatientId, StringComparer.Ordinal)
                .Select(g => g.First())
                .OrderBy(p => p.PatientId, StringComparer.Ordinal)
                .Select(p => FormatDicomPersonName(p.PatientName))
                .ToList();

            if (names.Count <= MaxPatientSummaryNames)
            {
                shownCount = names.Count;
                omittedCount = 0;
                return string.Join(", ", names);
            }

            // Example: 13 distinct patients shows the first 10 names followed by " + 3 more".
            shownCount = MaxPatientSummaryNames;
            omittedCount = names.Count - MaxPatientSummaryNames;
            return string.Join(", ", names.Take(MaxPatientSummaryNames)) + $" + {omittedCount} more";
        }

        /// <summary>
        /// Modalities are counted per study, e.g. CT, MR, CT gives "CT: 2, MR: 1"; an empty
        /// modality groups under an empty key.
        /// </summary>
        private static string BuildStudySummary(IEnumerable<string> modalities)
        {
            return string.Join(", ", modalities
                .GroupBy(m => m, StringComparer.Ordinal)
                .OrderBy(g => g.Key, StringComparer.Ordinal)
                .Select(g => $"{g.Key}: {g.Count()}"));
        }

        /// <summary>DICOM PN components are "^"-separated; collapse empty components and join with
        /// ", " for a human-readable label line (e.g. "DOE^JANE^MARIE^" -> "DOE, JANE, MARIE").</summary>
        public static string FormatDicomPersonName(string dicomPersonName)
        {
            // Null becomes an empty string; an empty input is returned as it stands.
            if (string.IsNullOrEmpty(dicomPersonName))
            {
                return dicomPersonName ?? string.Empty;
            }
            // Empty components are dropped, so "DOE^^JANE" becomes "DOE, JANE".
            var parts = dicomPersonName.Split('^')
                .Where(p => !string.IsNullOrEmpty(p));
            return string.Join(", ", parts);
        }
    }
}
