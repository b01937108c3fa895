/*
 * Holds one study's fields already formatted for a disc label, built from a StudyDetail under a
 * LabelFormat. From runs names, dates, times and free text through LabelText and cuts the
 * referring physician and Free2 to 60 characters and the description to the format's maximum.
 * SortDate and RawStudyTime keep the unformatted date and time, so Sorted can order studies
 * whatever the display format.
 */
using DcmBurner.Core.Storage;

namespace DcmBurner.Core.Burning;

public sealed record LabelStudy(
    string StudyUid, string StudyId, string PatientId, string PatientName,
    string PatientSex, string PatientBirthDate, string StudyDate, string StudyTime,
    string Modality, string AccessionNumber, string ReferringPhysician,
    string Description, string Free1, string Free2, string Free3, string Free4, string Free5,
    string SortDate, string RawStudyTime, string ImagePath = "")
{
    public static LabelStudy From(StudyDetail s, LabelFormat f) => new(
        s.StudyUid, s.StudyId, s.PatientId,
        LabelText.PersonName(s.PatientName, f), s.PatientSex,
        LabelText.Date(s.PatientBirthDate, f),
        LabelText.Date(s.StudyDate, f), LabelText.Time(s.StudyTime),
        LabelText.Modality(s.Modalities), s.AccessionNumber,
        Cut(LabelText.Clean(s.ReferringPhysician), 60),
        Cut(LabelText.Clean(s.Description), f.MaxDescriptionLength),
        LabelText.Clean(s.Free1), Cut(LabelText.Clean(s.Free2), 60),
        LabelText.Clean(s.Free3), LabelText.Clean(s.Free4), LabelText.Clean(s.Free5),
        SortDate: s.StudyDate, RawStudyTime: s.StudyTime);

    public static IEnumerable<LabelStudy> Sorted(IEnumerable<LabelStudy> studies, LabelFormat f)
    {
        // Ordinal order on fixed-width DICOM digits matches time order, e.g. "20200105" sorts
        // before "20201231"; studies on the same date then fall back to the raw time.
        return f.SortAscending
            ? studies.OrderBy(x => x.SortDate, StringComparer.Ordinal).ThenBy(x => x.RawStudyTime, StringComparer.Ordinal)
            : studies.OrderByDescending(x => x.SortDate, StringComparer.Ordinal).ThenByDescending(x => x.RawStudyTime, StringComparer.Ordinal);
    }

    private static string Cut(string s, int max) => s.Length <= max ? s : s[..max];
}
