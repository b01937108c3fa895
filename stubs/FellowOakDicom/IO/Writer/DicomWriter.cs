// Stands in for the fo-dicom library (namespace FellowOakDicom.IO.Writer), which no registry serves here:
// written from the DICOM standard (PS3.5 sections 7 and A.4, PS3.10 section 7).
using System.Text;

namespace FellowOakDicom.IO.Writer;

/// <summary>Writes Part-10 files and little endian dataset bodies. Sequences and items are
/// written with defined length, encapsulated pixel data with undefined length, values padded
/// to even length.</summary>
internal static class DicomWriter
{
    private const uint Undefined = 0xFFFFFFFF;

    /// <summary>Preamble, "DICM", the meta information with its group length, then the dataset.
    /// <paramref name="onItem"/> learns the file offset of every sequence item written.</summary>
    public static void WriteFile(Stream stream, DicomDataset meta, DicomDataset dataset, DicomTransferSyntax syntax,
        Action<DicomDataset, long>? onItem = null)
    {
        var w = new BinaryWriter(stream, Encoding.ASCII, leaveOpen: true);
        w.Write(new byte[128]);
        w.Write("DICM"u8);
        using var group = new MemoryStream();
        var gw = new BinaryWriter(group);
        WriteItems(gw, meta.Where(i => i.Tag.Element != 0), true, DicomEncoding.Default, null);
        gw.Flush();
        WriteHeader(w, DicomTag.FileMetaInformationGroupLength, DicomVR.UL, 4, true);
        w.Write((uint)group.Length);
        w.Write(group.ToArray());
        WriteDataset(w, dataset, syntax.IsExplicitVR, DicomEncoding.Default, onItem);
        w.Flush();
    }

    public static void WriteDataset(Stream stream, DicomDataset dataset, DicomTransferSyntax syntax)
    {
        using var w = new BinaryWriter(stream, Encoding.ASCII, leaveOpen: true);
        WriteDataset(w, dataset, syntax.IsExplicitVR, DicomEncoding.Default, null);
    }

    /// <summary><paramref name="origin"/>: the offset in the file of the stream's position 0.</summary>
    private static void WriteDataset(BinaryWriter w, DicomDataset ds, bool explicitVR, Encoding encoding,
        Action<DicomDataset, long>? onItem, long origin = 0)
    {
        if (ds.TryGetString(DicomTag.SpecificCharacterSet, out var cs)) encoding = DicomEncoding.For(cs);
        // Group lengths (retired outside group 0002) are left out: they would go stale.
        WriteItems(w, ds.Where(i => i.Tag.Element != 0), explicitVR, encoding, onItem, origin);
    }

    private static void WriteItems(BinaryWriter w, IEnumerable<DicomItem> items, bool explicitVR, Encoding encoding,
        Action<DicomDataset, long>? onItem, long origin = 0)
    {
        foreach (var item in items)
        {
            switch (item)
            {
                case DicomElement e:
                    var data = e.Text != null ? encoding.GetBytes(e.Text) : e.Buffer.Data;
                    var odd = (data.Length & 1) == 1;
                    var vr = e.VR;
                    if (explicitVR && !vr.LongLength && data.Length > 0xFFFE)
                        throw new DicomDataException($"{e.Tag} {vr} is too long for its VR ({data.Length} bytes).");
                    WriteHeader(w, e.Tag, vr, (uint)(data.Length + (odd ? 1 : 0)), explicitVR);
                    w.Write(data);
                    if (odd) w.Write(vr.PadByte);
                    break;
                case DicomSequence s:
                    // Sequences and items get defined lengths: each is written aside first.
                    w.Flush();
                    var contentOrigin = origin + w.BaseStream.Position + (explicitVR ? 12 : 8);
                    using (var content = new MemoryStream())
                    {
                        var cw = new BinaryWriter(content);
                        foreach (var child in s.Items)
                        {
                            onItem?.Invoke(child, contentOrigin + content.Position);
                            using var body = new MemoryStream();
                            WriteDataset(new BinaryWriter(body), child, explicitVR, encoding, onItem, contentOrigin + content.Position + 8);
                            WriteTag(cw, DicomTag.Item, (uint)body.Length);
                            body.WriteTo(content);
                        }
                        WriteHeader(w, s.Tag, DicomVR.SQ, (uint)content.Length, explicitVR);
                        w.Flush();
                        content.WriteTo(w.BaseStream);
                    }
                    break;
                case DicomFragmentSequence f:
                    WriteHeader(w, f.Tag, f.VR, Undefined, explicitVR);
                    WriteTag(w, DicomTag.Item, (uint)(f.OffsetTable.Count * 4));
                    foreach (var offset in f.OffsetTable) w.Write(offset);
                    foreach (var fragment in f.Fragments)
                    {
                        var bytes = fragment.Data;
                        var pad = (bytes.Length & 1) == 1;
                        WriteTag(w, DicomTag.Item, (uint)(bytes.Length + (pad ? 1 : 0)));
                        w.Write(bytes);
                        if (pad) w.Write((byte)0);
                    }
                    WriteTag(w, DicomTag.SequenceDelimitationItem, 0);
                    break;
            }
        }
    }

    private static void WriteTag(BinaryWriter w, DicomTag tag, uint length)
    {
        w.Write(tag.Group);
        w.Write(tag.Element);
        w.Write(length);
    }

    private static void WriteHeader(BinaryWriter w, DicomTag tag, DicomVR vr, uint length, bool explicitVR)
    {
        if (!explicitVR)
        {
            WriteTag(w, tag, length);
            return;
        }
        w.Write(tag.Group);
        w.Write(tag.Element);
        w.Write((byte)vr.Code[0]);
        w.Write((byte)vr.Code[1]);
        if (vr.LongLength)
        {
            w.Write((ushort)0);
            w.Write(length);
        }
        else
        {
            w.Write((ushort)length);
        }
    }
}
