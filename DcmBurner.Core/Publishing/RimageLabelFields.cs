/*
 * Builds the name and value pairs put on a Rimage disc label, either for a disc holding one study
 * (Single) or for one disc of a multi-part set (Multi). Single takes patient fields from the first
 * study and summarises date, accession and modality across the whole list, while Multi counts
 * distinct patients and tallies studies by modality. DICOM dates and person names pass through
 * Date and PersonName. Modality strings are split into tokens before being joined. Numbers are
 * formatted with the invariant culture.
 */
using System.Globalization;
using DcmBurner.Core.Storage;

namespace DcmBurner.Core.Publishing;

/// <summary>
/// Values offered to Rimage labels, DICOM tags hidden behind the names a
/// clinician already uses. All dates rendered dd/MM/yyyy.
/// </summary>
public static class RimageLabelFields
{
    /// <summary>Label of a disc that carries exactly one study.</summary>
    public static IReadOnlyList<KeyValuePair<string, string>> Single(IReadOnlyList<StudyDetail> studies)
    {
        // An empty list throws here. Patient name, ID and birth date come from the first entry
        // only, while the other fields span every study.
        var study = studies[0];
        return new List<KeyValuePair<string, string>>
        {
            new("PatientName", PersonName(study.PatientName)),
            new("PatientID", study.PatientId),
            new("BirthDate", Date(study.PatientBirthDate)),
            new("StudyDate", StudyDate(studies)),
            new("AccessionNumber", Accession(studies)),
            new("Modality", Modality(studies))
        };
    }

    /// <summary>Label of a multi-part batch: one disc of the set.</summary>
    public static IReadOnlyList<KeyValuePair<string, string>> Multi(string sessionId, int discNumber, int discCount, DateTime created, string institution, IReadOnlyList<StudyDetail> studies)
    {
        // Keeps one study per distinct PatientId, the first one seen, and sorts ordinally by ID so
        // the names and their order do not depend on input order.
        var patients = studies.GroupBy(s => s.PatientId).Select(g => g.First()).OrderBy(s => s.PatientId, StringComparer.Ordinal)
            .ToList();
        var patientSummary = string.Join(", ", patients.Take(RimageBridgeClient.MaxPatientSummaryNames).Select(p => PersonName(p.PatientName)));
        if (patients.Count > RimageBridgeClient.MaxPatientSummaryNames)
        {
            // For example, if the cap were 3 and there were 5 patients, the summary would be three
            // names followed by " + 2 more".
            patientSummary += $" + {patients.Count - RimageBridgeClient.MaxPatientSummaryNames} more";
        }
        // Each study becomes its own sorted combination, so studies CT, CT and MR\CT give "CT: 2,
        // CT/MR: 1" rather than counting the mixed study under each modality.
        var modalities = studies.Select(s => ModalityOf(s)).ToList();
        var studySummary = string.Join(", ",
            modalities.Distinct().OrderBy(m => m, StringComparer.Ordinal).Select(m => $"{m}: {modalities.Count(x => x == m)}"));
        return new List<KeyValuePair<string, string>>
        {
            new("PatientCount", patients.Count.ToString(CultureInfo.InvariantCulture)),
            new("StudyCount", studies.Count.ToString(CultureInfo.InvariantCulture)),
            new("DiscNumber", discNumber.ToString(CultureInfo.InvariantCulture)),
            new("DiscCount", discCount.ToString(CultureInfo.InvariantCulture)),
            new("CreatedDate", created.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture)),
            new("InstitutionName", institution),
            new("JobId", sessionId),
            new("PatientSummary", patientSummary),
            new("StudySummary", studySummary)
        };
    }

    /// <summary>yyyyMMdd to dd/MM/yyyy; anything that is not a date comes back unchanged.</summary>
    public static string Date(string dicom)
        => dicom.Length == 8 && DateTime.TryParseExact(dicom, "yyyyMMdd", CultureInfo.InvariantCulture,
               DateTimeStyles.None, out var parsed)
            ? parsed.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture)
            : dicom;

    /// <summary>LAST^FIRST^MIDDLE to "LAST, FIRST, MIDDLE"; empty groups dropped.</summary>
    public static string PersonName(string dicom)
        => string.Join(", ", dicom.Split('^').Where(p => p.Length > 0));

    private static string StudyDate(IReadOnlyList<StudyDetail> studies)
    {
        // Blank dates are dropped and duplicates collapsed, so one study date repeated across
        // studies still yields a single date.
        var dates = studies.Select(s => s.StudyDate).Where(d => d.Trim().Length > 0).Distinct().ToList();
        if (dates.Count == 0)
        {
            return "";
        }
        if (dates.Count == 1)
        {
            return Date(dates[0]);
        }
        // A range is only built when every date is strict yyyyMMdd. One unparseable value turns
        // the whole field into "Multiple".
        var parsed = dates.All(d => d.Length == 8
            && DateTime.TryParseExact(d, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out _));
        if (!parsed)
        {
            return "Multiple";
        }
        // For yyyyMMdd strings, ordinal order matches calendar order. For example, 20230105 and
        // 20221230 give "30/12/2022-05/01/2023".
        var first = dates.Min(StringComparer.Ordinal)!;
        var last = dates.Max(StringComparer.Ordinal)!;
        return first == last ? Date(first) : Date(first) + "-" + Date(last);
    }

    private static string Accession(IReadOnlyList<StudyDetail> studies)
    {
        // Follows the same rule as the dates: with blanks and duplicates removed, a single
        // accession is shown as is.
        var accessions = studies.Select(s => s.AccessionNumber).Where(a => a.Trim().Length > 0).Distinct().ToList();
        return accessions.Count switch
        {
            0 => "",
            1 => accessions[0],
            _ => "Multiple"
        };
    }

    /// <summary>
    /// This is the union of individual modalities across all studies, sorted and comma-separated,
    /// for example "CT, MR, PT".
    /// </summary>
    private static string Modality(IReadOnlyList<StudyDetail> studies)
        => string.Join(", ", studies.SelectMany(s => Tokens(s.Modalities)).Distinct().OrderBy(m => m, StringComparer.Ordinal));

    /// <summary>The individual modalities of one study, not its raw combined value.</summary>
    private static IEnumerable<string> Tokens(string modalities)
        => modalities.Split('\\', '/', ',').Select(t => t.Trim()).Where(t => t.Length > 0);

    /// <summary>
    /// Joins with '/' so that one study's combination stays a single item inside the
    /// comma-separated StudySummary.
    /// </summary>
    private static string ModalityOf(StudyDetail s)
        => string.Join("/", Tokens(s.Modalities).Distinct().OrderBy(m => m, StringComparer.Ordinal));
}
