// Stands in for the fo-dicom library (namespace FellowOakDicom.IO), which no registry serves here:
// written from the DICOM standard (PS3.5 sections 7 and A.4, PS3.10 section 7).
using System.Text;
using FellowOakDicom.IO.Buffer;

namespace FellowOakDicom.IO;

/// <summary>Reads the preamble, the meta information and little endian dataset bodies.</summary>
internal sealed class DicomReader
{
    private const uint Undefined = 0xFFFFFFFF;
    /// <summary>Values above this size stay in the file when a path is given for lazy reading.</summary>
    private const long LargeSize = 64 * 1024;

    private readonly Stream _s;
    private readonly string? _lazyPath;
    private readonly byte[] _b = new byte[8];

    public DicomReader(Stream stream, string? lazyPath)
    {
        _s = stream;
        _lazyPath = lazyPath;
    }

    private long Pos => _s.Position;

    /// <summary>The meta information and the transfer syntax of the body; throws
    /// <see cref="DicomFileException"/> when the stream is not DICOM.</summary>
    public (DicomDataset Meta, DicomTransferSyntax Syntax) ReadPreambleAndMeta(string name)
    {
        var head = new byte[132];
        var n = 0;
        for (int r; n < head.Length && (r = _s.Read(head, n, head.Length - n)) > 0;) n += r;
        var meta = new DicomDataset();
        if (n == 132 && head[128] == 'D' && head[129] == 'I' && head[130] == 'C' && head[131] == 'M')
        {
            _s.Position = 132;
        }
        else if (n >= 8 && head[1] == 0 && head[0] is 0x02 or 0x08)
        {
            // A bare dataset without preamble, as older programs wrote.
            _s.Position = 0;
            if (head[0] == 0x08)
            {
                var vr = Encoding.ASCII.GetString(head, 4, 2);
                var explicitVR = char.IsAsciiLetterUpper(vr[0]) && DicomVR.Lookup(vr) != null;
                meta.AddOrUpdate(DicomTag.TransferSyntaxUID, (explicitVR
                    ? DicomTransferSyntax.ExplicitVRLittleEndian : DicomTransferSyntax.ImplicitVRLittleEndian).UID.UID);
            }
        }
        else
        {
            throw new DicomFileException($"Not a DICOM file: {name}");
        }

        Guard(() =>
        {
            // Group 0002 is always Explicit VR Little Endian.
            while (Pos + 8 <= _s.Length && PeekGroup() == 0x0002)
                ReadElement(meta, _s.Length, true, DicomEncoding.Default);
        });
        if (!meta.TryGetString(DicomTag.TransferSyntaxUID, out var uid))
            throw new DicomDataException($"The file meta information has no transfer syntax: {name}");
        return (meta, DicomTransferSyntax.Lookup(uid));
    }

    /// <summary>Reads a dataset from the stream's position to its end.</summary>
    public DicomDataset ReadBody(DicomTransferSyntax syntax)
    {
        var dataset = new DicomDataset(syntax);
        Guard(() => ReadItems(dataset, _s.Length, syntax.IsExplicitVR, DicomEncoding.Default));
        return dataset;
    }

    private static void Guard(Action read)
    {
        try
        {
            read();
        }
        catch (EndOfStreamException ex)
        {
            throw new DicomDataException("The DICOM data ends before its elements do.", ex);
        }
    }

    /// <summary>An unknown tag in Implicit VR whose value begins with an item tag is a sequence.</summary>
    private bool StartsWithItem()
    {
        var item = ReadUInt32();
        _s.Position -= 4;
        return item == 0xE000FFFE;
    }

    private ushort PeekGroup()
    {
        var group = ReadUInt16();
        _s.Position -= 2;
        return group;
    }

    private void ReadItems(DicomDataset ds, long end, bool explicitVR, Encoding encoding)
    {
        while (Pos < end)
        {
            // Item delimiter of an item of undefined length.
            if (!ReadElement(ds, end, explicitVR, encoding)) return;
            if (ds.GetDicomItem<DicomElement>(DicomTag.SpecificCharacterSet) is { Text: { } cs })
                encoding = DicomEncoding.For(cs);
        }
    }

    /// <returns>false at an item delimiter.</returns>
    private bool ReadElement(DicomDataset ds, long end, bool explicitVR, Encoding encoding)
    {
        var group = ReadUInt16();
        var element = ReadUInt16();
        if (group == 0xFFFE)
        {
            ReadUInt32();
            if (element == 0xE00D) return false;
            throw new DicomDataException($"Unexpected ({group:X4},{element:X4}) at byte {Pos - 8}.");
        }
        var tag = new DicomTag(group, element);
        DicomVR vr;
        uint length;
        if (explicitVR)
        {
            ReadExactly(2);
            var code = Encoding.ASCII.GetString(_b, 0, 2);
            vr = DicomVR.Lookup(code) ?? throw new DicomDataException($"Unknown VR '{code}' of {tag} at byte {Pos - 6}.");
            if (vr.LongLength)
            {
                ReadUInt16();
                length = ReadUInt32();
            }
            else
            {
                length = ReadUInt16();
            }
        }
        else
        {
            vr = tag.DictionaryVR;
            length = ReadUInt32();
        }

        if (length == Undefined)
        {
            if (vr == DicomVR.SQ || vr == DicomVR.UN)
                // A UN of undefined length holds a sequence in Implicit VR Little Endian (PS3.5 6.2.2).
                ds.Set(ReadSequence(tag, end, true, vr == DicomVR.SQ && explicitVR, encoding));
            else if (vr == DicomVR.OB || vr == DicomVR.OW)
                ds.Set(ReadFragments(tag, vr));
            else
                throw new DicomDataException($"{tag} {vr} has an undefined length.");
            return true;
        }
        if (length > end - Pos)
            throw new DicomDataException($"{tag} length {length} runs past the end of the data.");
        if (vr == DicomVR.SQ || !explicitVR && vr == DicomVR.UN && length >= 8 && StartsWithItem())
        {
            ds.Set(ReadSequence(tag, Pos + length, false, explicitVR, encoding));
            return true;
        }
        var value = ReadValue(length);
        ds.Set(vr.IsString
            ? new DicomElement(tag, vr, encoding.GetString(value.Data), encoding)
            : new DicomElement(tag, vr, value));
        return true;
    }

    private DicomSequence ReadSequence(DicomTag tag, long end, bool undefinedLength, bool explicitVR, Encoding encoding)
    {
        var sequence = new DicomSequence(tag);
        while (undefinedLength || Pos < end)
        {
            var (group, element, length) = ReadItemHeader();
            if (group == 0xFFFE && element == 0xE0DD) break;
            if (group != 0xFFFE || element != 0xE000)
                throw new DicomDataException($"{tag}: expected an item, found ({group:X4},{element:X4}).");
            if (length != Undefined && length > end - Pos)
                throw new DicomDataException($"{tag}: item length {length} runs past the end of the data.");
            var item = new DicomDataset();
            ReadItems(item, length == Undefined ? end : Pos + length, explicitVR, encoding);
            sequence.Items.Add(item);
        }
        return sequence;
    }

    private DicomFragmentSequence ReadFragments(DicomTag tag, DicomVR vr)
    {
        var fragments = new DicomFragmentSequence(tag, vr);
        var first = true;
        while (true)
        {
            var (group, element, length) = ReadItemHeader();
            if (group == 0xFFFE && element == 0xE0DD) break;
            if (group != 0xFFFE || element != 0xE000 || length == Undefined || length > _s.Length - Pos)
                throw new DicomDataException($"{tag}: broken encapsulated pixel data at byte {Pos - 8}.");
            var value = ReadValue(length);
            if (first)
            {
                // The basic offset table: the first item, possibly empty.
                var data = value.Data;
                for (var i = 0; i + 4 <= data.Length; i += 4) fragments.OffsetTable.Add(BitConverter.ToUInt32(data, i));
                first = false;
            }
            else
            {
                fragments.Fragments.Add(value);
            }
        }
        return fragments;
    }

    private IByteBuffer ReadValue(uint length)
    {
        if (_lazyPath != null && length > LargeSize)
        {
            var lazy = new FileByteBuffer(_lazyPath, Pos, length);
            _s.Seek(length, SeekOrigin.Current);
            return lazy;
        }
        var data = new byte[length];
        _s.ReadExactly(data);
        return new MemoryByteBuffer(data);
    }

    private (ushort Group, ushort Element, uint Length) ReadItemHeader() => (ReadUInt16(), ReadUInt16(), ReadUInt32());

    private void ReadExactly(int count) => _s.ReadExactly(_b, 0, count);

    private ushort ReadUInt16()
    {
        ReadExactly(2);
        return BitConverter.ToUInt16(_b, 0);
    }

    private uint ReadUInt32()
    {
        ReadExactly(4);
        return BitConverter.ToUInt32(_b, 0);
    }
}
