/*
 * Builds the merge text a disc publisher reads to fill label fields, in the layout each publisher
 * kind expects. Build dispatches on PublisherKind: Epson gets key=value lines, Primera gets one
 * line of quoted, separator-terminated fields, and AllPro uses the same quoting but cleans each
 * field and caps the content by study count and a character budget. FileName gives the matching
 * file name, and lines end in CRLF. Rimage has no branch here, so Build throws for it like any
 * other unlisted kind.
 */
using System.Text;
using DcmBurner.Core.Publishing;

namespace DcmBurner.Core.Burning;

public static class MergeFiles
{
    private const string Nl = "\r\n";

    /// <summary>
    /// AllPro Solutions publishers read <c>merge.dat</c>; the other publishers read <c>merge.txt</c>.
    /// </summary>
    public static string FileName(PublisherKind kind) =>
        kind == PublisherKind.AllProSolutions ? "merge.dat" : "merge.txt";

    public static string Build(PublisherKind kind, string sessionId, string mediaLabel, bool singlePatient,
        IReadOnlyList<LabelStudy> studies, LabelFormat format, DateTime now) =>
        kind switch
        {
            PublisherKind.Epson => Epson(sessionId, mediaLabel, studies, format, now),
            PublisherKind.Primera => Primera(mediaLabel, singlePatient, studies, format),
            PublisherKind.AllProSolutions => AllPro(singlePatient, studies, format),
            _ => throw new ArgumentOutOfRangeException(nameof(kind))
        };

    /// <summary>
    /// Writes header keys, then numbered per-study keys with suffixes _1 to _8; studies past the
    /// eighth are left out while Studycount still reports the full count.
    /// </summary>
    public static string Epson(string sessionId, string media, IReadOnlyList<LabelStudy> studies,
        LabelFormat f, DateTime now)
    {
        var sb = new StringBuilder();
        void L(string k, string v) { sb.Append(k).Append('=').Append(v).Append(Nl); }
        // DATE follows the configured date format through LabelText.Date, while TIME is always
        // 24-hour HH:mm:ss.
        L("DATE", LabelText.Date(now, f));
        L("TIME", now.ToString("HH:mm:ss"));
        L("Studycount", studies.Count.ToString());
        L("Session", sessionId);
        L("Media", media);
        for (int i = 0; i < Math.Min(8, studies.Count); i++)
        {
            var s = studies[i]; int k = i + 1;
            L($"StudyID_{k}", s.StudyId); L($"PatientName_{k}", s.PatientName);
            L($"PatientID_{k}", s.PatientId); L($"StudyDate_{k}", s.StudyDate);
            L($"StudyTime_{k}", s.StudyTime); L($"PatientSex_{k}", s.PatientSex);
            L($"PatientBirthDate_{k}", s.PatientBirthDate); L($"StudyUID_{k}", s.StudyUid);
            L($"Modality_{k}", s.Modality); L($"AccessionNumber_{k}", s.AccessionNumber);
            // RefPhysician is cut to 32 characters here, shorter than the 60 already applied in
            // LabelStudy.From.
            L($"RefPhysician_{k}", s.ReferringPhysician.Length > 32 ? s.ReferringPhysician[..32] : s.ReferringPhysician);
            L($"Description_{k}", s.Description);
            L($"Free_1_{k}", s.Free1); L($"Free_2_{k}", s.Free2); L($"Free_3_{k}", s.Free3);
            L($"Free_4_{k}", s.Free4); L($"Free_5_{k}", s.Free5);
        }
        return sb.ToString();
    }

    /// <summary>
    /// Every field, the last one included, ends with the separator, and the whole output is one
    /// line closed by a single CRLF.
    /// </summary>
    public static string Primera(string media, bool singlePatient, IReadOnlyList<LabelStudy> studies, LabelFormat f)
    {
        string sep = f.Separator;
        string Q(string v) => "\"" + v + "\"" + sep;
        var body = new StringBuilder();
        if (singlePatient)
        {
            // Patient fields come from the first study only, so the list must hold at least one
            // study; an empty list throws here.
            var p = studies[0];
            body.Append(Q(p.PatientId)).Append(Q(p.PatientName)).Append(Q(p.PatientSex))
                .Append(Q(p.PatientBirthDate)).Append(Q(p.ImagePath));
            foreach (var s in studies)
            {
                body.Append(Q(s.AccessionNumber)).Append(Q(s.Modality)).Append(Q(s.StudyDate))
                    .Append(Q(s.StudyTime)).Append(Q(s.Description));
                body.Append(Q(s.Free1)).Append(Q(s.Free2)).Append(Q(s.Free3)).Append(Q(s.Free4)).Append(Q(s.Free5));
                body.Append(Q(media));
            }
        }
        else
        {
            // Multi-patient mode writes three " - "-joined groups per study (patient, study, free
            // text) plus the media label, so each study's patient appears in its own row.
            foreach (var s in studies)
            {
                body.Append(Q($"{s.PatientId} - {s.PatientName} - {s.PatientSex} - {s.PatientBirthDate}"));
                body.Append(Q($"{s.AccessionNumber} - {s.Modality} - {s.StudyDate} - {s.StudyTime} - {s.Description}"));
                body.Append(Q($"{s.Free1} - {s.Free2} - {s.Free3} - {s.Free4} - {s.Free5}"));
                body.Append(Q(media));
            }
        }
        return body.Append(Nl).ToString();
    }

    /// <summary>
    /// Differs from Primera in three ways: each field is cleaned by ToSingleSpace, only the first
    /// PointLabelCountStudy studies are considered, and a row is added only if it keeps the running
    /// length strictly below PointLabelCountChar. A row that does not fit is skipped, but a later,
    /// shorter one can still go in. For example, with a budget of 100 and a 40-character header, a
    /// 50-character row gives 90 and is added, then a 30-character row would give 120 and is
    /// dropped.
    /// </summary>
    public static string AllPro(bool singlePatient, IReadOnlyList<LabelStudy> studies, LabelFormat f)
    {
        string sep = f.Separator;
        string C(string v) => LabelText.ToSingleSpace(v, f.PointLabelAllowed, f.PointMaxFieldLength);
        string Q(string v) => "\"" + C(v) + "\"" + sep;

        var body = new StringBuilder();
        int count = 1;

        if (singlePatient)
        {
            var p = studies[0];
            body.Append(Q(p.PatientId)).Append(Q(p.PatientName)).Append(Q(p.PatientSex)).Append(Q(p.PatientBirthDate));
            // ImagePath is written as is, without ToSingleSpace, and no media field follows in
            // this layout.
            body.Append('"').Append(p.ImagePath).Append('"').Append(sep);

            // The budget starts at the header length here, so patient fields count against
            // PointLabelCountChar; in the multi-patient branch it starts at zero.
            int len = body.Length;                            // reference length
            foreach (var s in studies)
            {
                if (count <= f.PointLabelCountStudy)
                {
                    var row = new StringBuilder();
                    row.Append(Q(s.AccessionNumber)).Append(Q(s.Modality)).Append(Q(s.StudyDate))
                       .Append(Q(s.StudyTime)).Append(Q(s.Description));
                    row.Append(Q(s.Free1)).Append(Q(s.Free2)).Append(Q(s.Free3)).Append(Q(s.Free4)).Append(Q(s.Free5));
                    if (len + row.Length < f.PointLabelCountChar)     // strict
                    {
                        len += row.Length;
                        body.Append(row);
                    }
                }
                // count tracks the position in the list rather than the rows written, so
                // PointLabelCountStudy limits by position.
                count++;                                       // advanced even when skipped
            }
            // Removes the final character, which is the trailing separator when the separator is
            // one character long.
            if (body.Length > 0) body.Length -= 1;             // drop the last character
        }
        else
        {
            int len = 0;
            foreach (var s in studies)
            {
                if (count <= f.PointLabelCountStudy)
                {
                    // " - ", not the separator, joins the fields within a group here.
                    // This is a different join than the single-patient grid above.
                    var row = new StringBuilder();
                    row.Append('"').Append(C(s.PatientId)).Append(" - ").Append(C(s.PatientName)).Append(" - ")
                       .Append(C(s.PatientSex)).Append(" - ").Append(C(s.PatientBirthDate)).Append('"').Append(sep);
                    row.Append('"').Append(C(s.AccessionNumber)).Append(" - ").Append(C(s.Modality)).Append(" - ")
                       .Append(C(s.StudyDate)).Append(" - ").Append(C(s.StudyTime)).Append(" - ")
                       .Append(C(s.Description)).Append('"').Append(sep);
                    row.Append('"').Append(C(s.Free1)).Append(" - ").Append(C(s.Free2)).Append(" - ")
                       .Append(C(s.Free3)).Append(" - ").Append(C(s.Free4)).Append(" - ").Append(C(s.Free5)).Append('"').Append(sep);
                    if (len + row.Length < f.PointLabelCountChar)
                    {
                        len += row.Length;
                        body.Append(row);
                    }
                }
                count++;
            }
            if (body.Length > 0) body.Length -= 1;
            if (body.Length > f.PointLabelCountChar)
                body.Length = f.PointLabelCountChar;           // final cap
        }
        // Ends with two CRLFs, where Primera ends with one.
        return body.Append(Nl).Append(Nl).ToString();
    }
}
