/*
 * Writes anonymized copies of DICOM files. Write opens a source file, replaces the patient name
 * and ID, and strips a fixed list of identifying attributes plus every private tag. It then
 * renames UIDs through ReplaceUids, marks the dataset as de-identified and saves it. One instance
 * keeps two maps, for patient IDs and for UIDs, so files written through the same instance get the
 * same replacement for the same original value.
 */
using System.Numerics;
using FellowOakDicom;

namespace DcmBurner.Burning;

/// <summary>Writes anonymized copies of DICOM files for the disc.</summary>
public sealed class DicomDeidentifier
{
    public const string PatientName = "ANONYMOUS";
    public const string Method = "DCMburner: identifying attributes removed or replaced";

    /// <summary>
    /// UID elements renamed by ReplaceUids at every nesting level, including inside sequence items.
    /// </summary>
    private static readonly DicomTag[] UidTags =
    {
        DicomTag.StudyInstanceUID,
        DicomTag.SeriesInstanceUID,
        DicomTag.SOPInstanceUID,
        DicomTag.FrameOfReferenceUID,
        DicomTag.ReferencedSOPInstanceUID,
        DicomTag.ReferencedFrameOfReferenceUID,
        DicomTag.SynchronizationFrameOfReferenceUID,
        DicomTag.RelatedFrameOfReferenceUID,
    };

    /// <summary>
    /// Attributes deleted outright rather than replaced.
    /// </summary>
    private static readonly DicomTag[] Removed =
    {
        DicomTag.PatientBirthDate,
        DicomTag.PatientBirthTime,
        DicomTag.OtherPatientIDs,
        DicomTag.OtherPatientNames,
        DicomTag.OtherPatientIDsSequence,
        DicomTag.PatientBirthName,
        DicomTag.PatientMotherBirthName,
        DicomTag.PatientAddress,
        DicomTag.PatientTelephoneNumbers,
        DicomTag.PatientComments,
        DicomTag.MilitaryRank,
        DicomTag.EthnicGroup,
        DicomTag.PatientReligiousPreference,
        DicomTag.ResponsiblePerson,
        DicomTag.ResponsibleOrganization,
        DicomTag.IssuerOfPatientID,
        DicomTag.AdditionalPatientHistory,
        DicomTag.AdmittingDiagnosesDescription,
        DicomTag.InstitutionName,
        DicomTag.InstitutionAddress,
        DicomTag.InstitutionalDepartmentName,
        DicomTag.StationName,
        DicomTag.ReferringPhysicianName,
        DicomTag.ReferringPhysicianAddress,
        DicomTag.ReferringPhysicianTelephoneNumbers,
        DicomTag.PhysiciansOfRecord,
        DicomTag.PerformingPhysicianName,
        DicomTag.NameOfPhysiciansReadingStudy,
        DicomTag.OperatorsName,
        DicomTag.RequestingPhysician,
        DicomTag.AccessionNumber,
        DicomTag.StudyID,
        DicomTag.DeviceSerialNumber,
    };

    // Every UID an object references is renamed with the same mapping, so the
    // file set stays consistent: one study stays one study.
    private readonly Dictionary<string, string> _uids = new();
    /// <summary>
    /// Original patient ID to its replacement; numbering follows the order IDs are first seen.
    /// </summary>
    private readonly Dictionary<string, string> _patients = new();

    /// <summary>
    /// The first ID seen becomes ANON-001 and the next new one ANON-002. A repeated ID gets its
    /// stored value back. Past 999 the format just widens, for example ANON-1000.
    /// </summary>
    public string PatientIdFor(string original)
        => _patients.TryGetValue(original, out var id) ? id
            : _patients[original] = "ANON-" + (_patients.Count + 1).ToString("000");

    /// <summary>
    /// The random GUID bytes are read as an unsigned little-endian integer below 2^128, at most 39
    /// digits. The UID therefore stays within the 64-character DICOM limit under the 2.25 root.
    /// </summary>
    public string UidFor(string original)
        => _uids.TryGetValue(original, out var uid) ? uid
            : _uids[original] = "2.25." + new BigInteger(Guid.NewGuid().ToByteArray(), isUnsigned: true, isBigEndian: false).ToString();

    /// <summary>Writes an anonymized copy of <paramref name="source"/> to <paramref name="target"/>.</summary>
    public void Write(string source, string target)
    {
        var file = DicomFile.Open(source, FileReadOption.ReadAll);
        var ds = file.Dataset;
        // A file without PatientID reads as an empty string, which still gets its own ANON number.
        var patientId = ds.GetSingleValueOrDefault(DicomTag.PatientID, "");

        ds.AddOrUpdate(DicomTag.PatientName, PatientName);
        ds.AddOrUpdate(DicomTag.PatientID, PatientIdFor(patientId));

        foreach (var tag in Removed)
        {
            ds.Remove(tag);
        }
        ds.Remove(item => item.Tag.IsPrivate);

        ReplaceUids(ds);

        ds.AddOrUpdate(DicomTag.PatientIdentityRemoved, "YES");
        ds.AddOrUpdate(DicomTag.DeidentificationMethod, Method);

        // The SOP Instance UID was renamed above, so the file meta header is updated to match the
        // dataset.
        if (ds.TryGetSingleValue(DicomTag.SOPInstanceUID, out string sopInstanceUid))
        {
            file.FileMetaInfo.MediaStorageSOPInstanceUID = DicomUID.Parse(sopInstanceUid);
        }

        file.Save(target);
    }

    private void ReplaceUids(DicomDataset ds)
    {
        // The loop runs over a snapshot because AddOrUpdate changes the dataset while it is being
        // walked.
        foreach (var item in ds.ToList())
        {
            if (item is DicomSequence sequence)
            {
                foreach (var child in sequence.Items)
                {
                    ReplaceUids(child);
                }
                continue;
            }

            if (UidTags.Contains(item.Tag) && item is DicomElement element)
            {
                // Each value of a multi-valued element is renamed and empty values are dropped. If
                // no value remains, the element is left unchanged.
                var renamed = Enumerable.Range(0, element.Count)
                    .Select(i => element.Get<string>(i))
                    .Where(v => !string.IsNullOrEmpty(v))
                    .Select(UidFor)
                    .ToArray();
                if (renamed.Length != 0)
                {
                    ds.AddOrUpdate(item.Tag, renamed);
                }
            }
        }
    }
}
