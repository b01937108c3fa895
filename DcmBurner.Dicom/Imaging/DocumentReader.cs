/*
 * Turns non-image DICOM objects into content a viewer can show. Classify routes an object by its
 * SOP class UID, and failing that its transfer syntax, to PDF, report, presentation, video or
 * plain image. ReadPdf returns the encapsulated document bytes, ReadVideo joins the pixel-data
 * fragments into one stream with a content type, and ReadReport flattens the report's nested
 * content tree into indented text lines. Each reader opens the file itself, so no call depends on
 * state left by another, and a missing payload element raises NoPixelDataException.
 */
using FellowOakDicom;
using FellowOakDicom.IO.Buffer;

namespace DcmBurner.Dicom.Imaging;

/// <summary>A structured report rendered as text.</summary>
public sealed record SrDocument(string Title, IReadOnlyList<SrLine> Lines);

/// <summary>
/// Playable is false for MPEG-2 streams, which ReadVideo still returns in full.
/// </summary>
public sealed record VideoStream(byte[] Data, string ContentType, bool Playable);

/// <summary>Reads documents, reports and video held in DICOM objects.</summary>
public static class DocumentReader
{
    /// <summary>Encapsulated PDF storage.</summary>
    public const string EncapsulatedPdf = "1.2.840.10008.5.1.4.1.1.104.1";

    /// <summary>
    /// The trailing dot makes the prefix match whole UID components only, so a longer number in
    /// that position cannot match by accident.
    /// </summary>
    private const string ReportPrefix = "1.2.840.10008.5.1.4.1.1.88.";
    private const string PresentationPrefix = "1.2.840.10008.5.1.4.1.1.11.";

    /// <summary>What the object holds, judged from its SOP class and transfer syntax.</summary>
    public static ContentKind Classify(string? sopClassUid, string? transferSyntaxUid)
    {
        // The SOP class is tested first, so a PDF, report or presentation is never classed as
        // video whatever its transfer syntax; anything matching nothing, including a null UID, is
        // an image.
        if (sopClassUid == EncapsulatedPdf) return ContentKind.Pdf;
        if (sopClassUid?.StartsWith(ReportPrefix, StringComparison.Ordinal) == true) return ContentKind.Report;
        if (sopClassUid?.StartsWith(PresentationPrefix, StringComparison.Ordinal) == true) return ContentKind.Presentation;
        if (IsVideoSyntax(transferSyntaxUid)) return ContentKind.Video;
        return ContentKind.Image;
    }

    /// <summary>The DICOM video transfer syntaxes, 1.2.840.10008.1.2.4.100 – .108, exactly —
    /// other syntaxes share the prefix but are not video.</summary>
    public static bool IsVideoSyntax(string? uid)
    {
        const string Prefix = "1.2.840.10008.1.2.4.";
        if (uid == null || !uid.StartsWith(Prefix, StringComparison.Ordinal)) return false;
        // The suffix after the prefix must parse wholly as an integer in range, so a suffix of 99
        // or 109, or one containing further dots, returns false.
        return int.TryParse(uid.AsSpan(Prefix.Length), out var n) && n is >= 100 and <= 108;
    }

    /// <summary>The document bytes, trailing padding removed.</summary>
    public static byte[] ReadPdf(string path)
    {
        var dataset = DicomFile.Open(path).Dataset;
        if (!dataset.Contains(DicomTag.EncapsulatedDocument))
            throw new NoPixelDataException("This object holds no document.");
        var raw = dataset.GetValues<byte>(DicomTag.EncapsulatedDocument);

        // A Part 10 element has even length, so the stored document may end in zero padding.
        var end = raw.Length;
        while (end > 0 && raw[end - 1] == 0) end--;
        // Only trailing zero bytes are cut: a 5-byte document stored as 6 bytes ending in 0 comes
        // back as 5 bytes, and an array with no trailing zero is returned as is.
        return end == raw.Length ? raw : raw[..end];
    }

    /// <summary>MPEG-2 streams are returned as not playable inline; the other video syntaxes
    /// are returned as MP4.</summary>
    public static VideoStream ReadVideo(string path)
    {
        var file = DicomFile.Open(path);
        var syntax = file.FileMetaInfo.TransferSyntax.UID.UID;
        // Video is stored encapsulated, so absent or native (non-fragment) pixel data counts as no
        // video.
        if (file.Dataset.GetDicomItem<DicomItem>(DicomTag.PixelData) is not DicomFragmentSequence frames)
            throw new NoPixelDataException("This object holds no video.");

        using var ms = new MemoryStream();
        // Fragments are written back to back in stored order, rebuilding one continuous compressed
        // stream.
        foreach (IByteBuffer fragment in frames.Fragments)
            ms.Write(fragment.Data, 0, fragment.Data.Length);

        // Only syntaxes ending .100 or .101 are labelled MPEG; any other syntax gets video/mp4
        // with Playable set to true.
        var mpeg = syntax.EndsWith(".100", StringComparison.Ordinal)
                   || syntax.EndsWith(".101", StringComparison.Ordinal);
        return new VideoStream(ms.ToArray(), mpeg ? "video/mpeg" : "video/mp4", !mpeg);
    }

    /// <summary>Reports are labelled by concept name — "Findings", not "CODE" — and carry their
    /// values in one of many typed slots, which are mapped onto uniform text.</summary>
    public static SrDocument ReadReport(string path)
    {
        var dataset = DicomFile.Open(path).Dataset;
        var lines = new List<SrLine>();
        var title = Concept(dataset) is { Length: > 0 } c ? c : "Structured report";
        var rootValue = Value(dataset);
        // The root's own value, if any, becomes a depth-0 line labelled with the title; Walk then
        // adds the children, also starting at depth 0.
        if (rootValue.Length > 0) lines.Add(new SrLine(0, "", title, rootValue));
        Walk(dataset, 0, lines, 0);
        return new SrDocument(title, lines);
    }

    /// <summary>
    /// Depth-first pre-order walk: each item's line is added before its children, which go one
    /// level deeper. Guard stops recursion after 41 levels. Once more than 5,000 lines exist, each
    /// level returns after finishing its current item, so output stops shortly past that count.
    /// </summary>
    private static void Walk(DicomDataset parent, int depth, List<SrLine> lines, int guard)
    {
        if (guard > 40 || !parent.Contains(DicomTag.ContentSequence)) return;
        foreach (var item in parent.GetSequence(DicomTag.ContentSequence))
        {
            var type = item.GetSingleValueOrDefault(DicomTag.ValueType, "");
            var concept = Concept(item);
            var rel = Rel(item);

            // Containers always produce a line, labelled Section when unnamed; other items are
            // skipped only when both name and value are empty, and their children are walked
            // either way.
            if (type == "CONTAINER")
                lines.Add(new SrLine(depth, rel, concept.Length > 0 ? concept : "Section", ""));
            else
            {
                var value = Value(item);
                if (concept.Length > 0 || value.Length > 0)
                    lines.Add(new SrLine(depth, rel, concept, value));
            }
            Walk(item, depth + 1, lines, guard + 1);
            if (lines.Count > 5_000) return;
        }
    }

    private static string Rel(DicomDataset d) =>
        d.GetSingleValueOrDefault(DicomTag.RelationshipType, "");

    /// <summary>The code's meaning, or its value where no meaning is given.</summary>
    private static string Meaning(DicomDataset d, DicomTag sequence)
    {
        // Only the first code item is used; a missing or empty sequence yields an empty string.
        if (!d.Contains(sequence)) return "";
        var code = d.GetSequence(sequence).FirstOrDefault();
        if (code == null) return "";
        var m = code.GetSingleValueOrDefault(DicomTag.CodeMeaning, "");
        return m is { Length: > 0 } ? m : code.GetSingleValueOrDefault(DicomTag.CodeValue, "");
    }

    private static string Concept(DicomDataset d) => Meaning(d, DicomTag.ConceptNameCodeSequence);

    /// <summary>
    /// Maps each value type to one text string. Unknown types, and NUM with no measured value item,
    /// fall to the empty string, which callers treat as no value. For NUM, value 12.5 with units
    /// meaning mm gives "12.5 mm", and Trim removes the joining space when either part is empty.
    /// PNAME turns component separators into spaces, so "A^B" becomes "A B".
    /// </summary>
    private static string Value(DicomDataset d) => d.GetSingleValueOrDefault(DicomTag.ValueType, "") switch
    {
        "TEXT" => d.GetSingleValueOrDefault(DicomTag.TextValue, ""),
        "CODE" => Meaning(d, DicomTag.ConceptCodeSequence),
        "NUM" when d.Contains(DicomTag.MeasuredValueSequence) &&
                   d.GetSequence(DicomTag.MeasuredValueSequence).FirstOrDefault() is { } m =>
            ($"{m.GetSingleValueOrDefault(DicomTag.NumericValue, "")} "
            + $"{Meaning(m, DicomTag.MeasurementUnitsCodeSequence)}").Trim(),
        "DATE" => Date(d.GetSingleValueOrDefault(DicomTag.Date, "")),
        "TIME" => d.GetSingleValueOrDefault(DicomTag.Time, ""),
        "DATETIME" => d.GetSingleValueOrDefault(DicomTag.DateTime, ""),
        "PNAME" => d.GetSingleValueOrDefault(DicomTag.PersonName, "").Replace('^', ' ').Trim(),
        "UIDREF" => d.GetSingleValueOrDefault(DicomTag.UID, ""),
        "IMAGE" => "(image reference)",
        "COMPOSITE" => "(object reference)",
        "WAVEFORM" => "(waveform reference)",
        "SCOORD3D" or "SCOORD" or "TCOORD" => "(coordinates)",
        _ => "",
    };

    /// <summary>
    /// An eight-character YYYYMMDD value is reordered to DD/MM/YYYY, so 12345678 becomes
    /// 78/56/1234; any other length is returned unchanged.
    /// </summary>
    private static string Date(string v) =>
        v.Length != 8 ? v : $"{v.Substring(6, 2)}/{v.Substring(4, 2)}/{v[..4]}";
}
