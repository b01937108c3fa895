using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Globalization;
using System.Linq;

namespace MeltaFen.RimageBridge.SessionData
{
    /// <summary>
    /// Fields maps label field names to display strings; Warnings gathers non-fatal anomalies found
    /// while deriving them.
    /// </summary>
    public sealed class SinglePatientLabelResult
    {
        public SingleMediaComposition Composition { get; set; }
        public Dictionary<string, string> Fields { get; } = new Dictionary<string, string>();
        public List<string> Warnings { get; } = new List<string>();
    }

    /// <summary>Label display-field derivation for LabelMode=SinglePatient media (the
    /// LabelMode=MultiPatient counterpart is <see cref="MultiPatientLabelFieldsBuilder"/>).
    /// Reads the studies/patient resolved via MediaInstances -> Instances -> Studies/Patients for
    /// one MediaNumber and aggregates/formats them for the SinglePatient label fields -
    /// pure read-only queries over an existing session.db.</summary>
    public static class SinglePatientLabelFieldsBuilder
    {
        public static SinglePatientLabelResult Build(string sessionDbPath, int mediaNumber)
        {
            // Disposes the database on every exit path, including the contract-violation throws
            // below.
            using (DcmSessionDatabase session = new DcmSessionDatabase(sessionDbPath))
            {
                // SessionInfo row - exactly one row in practice, fail-fast if missing.
                DataTable sessionInfo = session.Query("SELECT JobId, CreatedAt FROM SessionInfo LIMIT 1");
                if (sessionInfo.Rows.Count == 0)
                {
                    throw new InvalidOperationException("session.db has no SessionInfo row.");
                }
                var siRow = sessionInfo.Rows[0];
                int jobId = Convert.ToInt32(siRow["JobId"], CultureInfo.InvariantCulture);
                // Invariant-culture parse; text that cannot be parsed as a date throws
                // FormatException.
                DateTime createdAt = DateTime.Parse(Convert.ToString(siRow["CreatedAt"])!, CultureInfo.InvariantCulture);

                // disc_count: total media actually written.
                DataTable mediaRows = session.Query("SELECT MediaNumber FROM Media ORDER BY MediaNumber");
                var allDiscs = mediaRows.Rows.Cast<DataRow>()
                    .Select(r => Convert.ToInt32(r["MediaNumber"], CultureInfo.InvariantCulture))
                    .ToList();
                int discCount = allDiscs.Count;

                if (!allDiscs.Contains(mediaNumber))
                {
                    throw new InvalidOperationException(
                        $"MediaNumber {mediaNumber} not found in session.db Media table (known: {string.Join(",", allDiscs)}).");
                }

                var studyRows = session.Query(
                    @"
                    SELECT DISTINCT s.StudyInstanceUID, s.PatientID, s.PatientName, s.StudyDate, s.AccessionNumber, s.Modality
                    FROM Studies s
                    WHERE s.StudyInstanceUID IN (
                        SELECT i.StudyInstanceUID
                        FROM Instances i
                        INNER JOIN MediaInstances mi ON mi.SOPInstanceUID = i.SOPInstanceUID
                        WHERE mi.MediaNumber = @media
                    )",
                    ("@media", mediaNumber));

                // An empty medium is an error here, unlike the multi-patient builder, because
                // distinctPatients[0] needs at least one row.
                if (studyRows.Rows.Count == 0)
                {
                    throw new InvalidOperationException(
                        $"No studies found on MediaNumber {mediaNumber} (via MediaInstances/Instances) - cannot derive SinglePatient label fields.");
                }

                // SinglePatient contract: exactly one patient on this medium.
                var distinctPatients = studyRows.Rows.Cast<DataRow>()
                    .Select(r => (PatientID: Convert.ToString(r["PatientID"]) ?? "", PatientName: Convert.ToString(r["PatientName"]) ?? ""))
                    .Distinct()
                    .ToList();
                // Patients are told apart by the (PatientID, PatientName) pair, so one ID with two
                // name spellings counts as two patients and throws.
                if (distinctPatients.Count > 1)
                {
                    throw new InvalidOperationException(
                        $"LabelMode=SinglePatient requires exactly one patient on MediaNumber {mediaNumber}, " +
                        $"but {distinctPatients.Count} distinct patients were found. Use LabelMode=MultiPatient for this medium, " +
                        "or supply LabelFields explicitly.");
                }
                var (patientId, patientName) = distinctPatients[0];

                var composition = new SingleMediaComposition
                {
                    JobId = jobId,
                    CreatedAt = createdAt,
                    MediaNumber = mediaNumber,
                    DiscCount = discCount,
                    PatientId = patientId,
                    PatientName = patientName
                };
                foreach (DataRow r in studyRows.Rows)
                {
                    composition.Studies.Add((
                        Convert.ToString(r["StudyInstanceUID"])!,
                        Convert.ToString(r["StudyDate"]) ?? "",
                        Convert.ToString(r["AccessionNumber"]) ?? "",
                        Convert.ToString(r["Modality"]) ?? ""));
                }

                // PatientDOB lives only in the Patients table (Studies has no birth-date column).
                DataTable patientRow = session.Query(
                    "SELECT PatientID, PatientName, PatientDOB FROM Patients WHERE PatientID = @id AND PatientName = @name LIMIT 1",
                    ("@id", patientId), ("@name", patientName));
                // A missing Patients row leaves BirthDate empty and adds a warning rather than
                // failing.
                composition.PatientBirthDate = patientRow.Rows.Count == 0
                    ? ""
                    : Convert.ToString(patientRow.Rows[0]["PatientDOB"]) ?? "";

                var result = new SinglePatientLabelResult { Composition = composition };
                if (patientRow.Rows.Count == 0)
                {
                    result.Warnings.Add("BirthDate: no matching Patients row found for this medium's patient (PatientID+PatientName) - left empty.");
                }

                string studyDate = AggregateStudyDate(composition.Studies.Select(s => s.StudyDate).ToList());
                string accessionNumber = AggregateAccessionNumber(composition.Studies.Select(s => s.AccessionNumber).ToList());
                string modality = AggregateModality(composition.Studies.Select(s => s.Modality).ToList());

                // e.g. "DOE^JANE" is printed as "DOE, JANE".
                result.Fields["PatientName"] = MultiPatientLabelFieldsBuilder.FormatDicomPersonName(patientName);
                result.Fields["PatientID"] = patientId;
                // A value that is not yyyyMMdd is passed through unchanged by FormatDicomDate.
                result.Fields["BirthDate"] = FormatDicomDate(composition.PatientBirthDate);
                result.Fields["StudyDate"] = studyDate;
                result.Fields["AccessionNumber"] = accessionNumber;
                result.Fields["Modality"] = modality;

                return result;
            }
        }

        /// <summary>Distinct non-empty per-study dates (DICOM yyyyMMdd): none -> empty,
        /// exactly one -> formatted dd/MM/yyyy, several -> "earliest-latest", collapsed to one date
        /// when earliest and latest are equal; "Multiple" if any value is not a parseable date.</summary>
        internal static string AggregateStudyDate(List<string> dicomDates)
        {
            var distinct = dicomDates.Where(d => !string.IsNullOrWhiteSpace(d)).Distinct(StringComparer.Ordinal).ToList();
            if (distinct.Count == 0)
            {
                return string.Empty;
            }
            // A single distinct value skips the range logic; an unparseable single value is
            // returned raw, not as "Multiple".
            if (distinct.Count == 1)
            {
                return FormatDicomDate(distinct[0]);
            }
            var parsed = new List<DateTime>();
            foreach (var d in distinct)
            {
                if (DateTime.TryParseExact(d, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var dt))
                {
                    parsed.Add(dt);
                }
            }
            if (parsed.Count != distinct.Count)
            {
                // At least one non-date value - keep the "Multiple" marker so the gap is visible
                // rather than silently dropping/coercing unexpected source data.
                return "Multiple";
            }
            DateTime earliest = parsed.Min();
            DateTime latest = parsed.Max();
            // e.g. 20240103 and 20240110 give "03/01/2024-10/01/2024".
            return earliest == latest
                ? earliest.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture)
                : earliest.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture) + "-" + latest.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture);
        }

        /// <summary>Distinct non-empty accession numbers: none -> empty, one -> that value,
        /// several -> "Multiple" (a literal aggregate marker, distinct from any real accession).</summary>
        internal static string AggregateAccessionNumber(List<string> values)
        {
            // Blank or whitespace values are ignored, so one real accession plus blanks still
            // yields that accession.
            var distinct = values.Where(v => !string.IsNullOrWhiteSpace(v)).Distinct(StringComparer.Ordinal).ToList();
            return distinct.Count switch
            {
                0 => string.Empty,
                1 => distinct[0],
                _ => "Multiple"
            };
        }

        /// <summary>All distinct non-empty modalities, ordinally sorted and comma-joined
        /// (a DB with no Modality recorded yields an empty string, never an invented fallback).</summary>
        internal static string AggregateModality(List<string> values)
        {
            // e.g. MR, CT, MR gives "CT, MR".
            var distinct = values.Where(v => !string.IsNullOrWhiteSpace(v)).Distinct(StringComparer.Ordinal).OrderBy(v => v, StringComparer.Ordinal);
            return string.Join(", ", distinct);
        }

        /// <summary>
        /// Blank input gives an empty string; an unparseable value is returned raw; otherwise
        /// dd/MM/yyyy, e.g. 20240305 gives "05/03/2024".
        /// </summary>
        private static string FormatDicomDate(string dicomDate)
        {
            if (string.IsNullOrWhiteSpace(dicomDate))
            {
                return string.Empty;
            }
            if (!DateTime.TryParseExact(dicomDate, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime dt))
            {
                return dicomDate; // Not a parseable DICOM date - hand back the raw source value.
            }
            return dt.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture);
        }
    }
}
