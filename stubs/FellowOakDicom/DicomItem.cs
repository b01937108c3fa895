// Stands in for the fo-dicom library (namespace FellowOakDicom), which no registry serves here:
// written from its callers and the DICOM standard (PS3.5 sections 6 and 7).
using System.Collections;
using System.Globalization;
using System.Text;
using FellowOakDicom.IO.Buffer;

namespace FellowOakDicom;

/// <summary>One entry of a dataset: an element, a sequence or encapsulated pixel data.</summary>
public abstract class DicomItem
{
    private protected DicomItem(DicomTag tag, DicomVR vr)
    {
        Tag = tag;
        VR = vr;
    }

    public DicomTag Tag { get; }
    internal DicomVR VR { get; }
}

/// <summary>An element with a value: strings (decoded with the Specific Character Set) or bytes.</summary>
public sealed class DicomElement : DicomItem
{
    private readonly string? _text;
    private readonly IByteBuffer? _buffer;

    internal DicomElement(DicomTag tag, DicomVR vr, string text, Encoding? encoding = null) : base(tag, vr)
    {
        _text = text;
        Encoding = encoding ?? DicomEncoding.Default;
    }

    internal DicomElement(DicomTag tag, DicomVR vr, IByteBuffer buffer) : base(tag, vr) => _buffer = buffer;

    /// <summary>The value as text, for the string VRs.</summary>
    internal string? Text => _text;
    internal Encoding Encoding { get; } = DicomEncoding.Default;

    /// <summary>The raw bytes of the value (strings in the character set they were read with).</summary>
    public IByteBuffer Buffer => _buffer ?? new MemoryByteBuffer(Encoding.GetBytes(_text!));

    public int Count => _text != null ? Strings().Length
        : VR.UnitSize > 0 ? Buffer.Data.Length / VR.UnitSize
        : Buffer.Data.Length;

    public T Get<T>(int index)
    {
        var values = Values<T>();
        if (index < 0 || index >= values.Length)
            throw new DicomDataException($"{Tag} has {values.Length} value(s), not an index {index}.");
        return values[index];
    }

    internal string[] Strings()
    {
        if (_text == null)
            return Numbers().Select(n => n.ToString(CultureInfo.InvariantCulture)).ToArray();
        if (_text.Length == 0) return [];
        var parts = VR.MultiValued ? _text.Split('\\') : [_text];
        return parts.Select(VR.Trim).ToArray();
    }

    private double[] Numbers()
    {
        if (_text != null)
            return Strings().Where(s => s.Length > 0).Select(s => double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var d)
                ? d : throw new DicomDataException($"{Tag} value '{s}' is not a number.")).ToArray();
        var data = Buffer.Data;
        var size = VR.UnitSize;
        if (size == 0) return data.Select(b => (double)b).ToArray();
        var n = new double[data.Length / size];
        for (var i = 0; i < n.Length; i++)
        {
            var s = data.AsSpan(i * size, size);
            n[i] = VR.Code switch
            {
                "US" or "OW" => BitConverter.ToUInt16(s),
                "SS" => BitConverter.ToInt16(s),
                "UL" or "OL" or "AT" => BitConverter.ToUInt32(s),
                "SL" => BitConverter.ToInt32(s),
                "FL" or "OF" => BitConverter.ToSingle(s),
                "FD" or "OD" => BitConverter.ToDouble(s),
                "SV" => BitConverter.ToInt64(s),
                _ => BitConverter.ToUInt64(s),
            };
        }
        return n;
    }

    internal T[] Values<T>()
    {
        if (typeof(T) == typeof(byte)) return (T[])(object)Buffer.Data;
        if (typeof(T) == typeof(string)) return (T[])(object)Strings();
        return Numbers().Select(d => (T)Convert.ChangeType(d, typeof(T), CultureInfo.InvariantCulture)).ToArray();
    }

    /// <summary>An element of the given values, encoded for its VR.</summary>
    internal static DicomItem Create<T>(DicomTag tag, DicomVR vr, T[] values)
    {
        if (vr == DicomVR.SQ) return new DicomSequence(tag, values.Cast<DicomDataset>().ToArray());
        if (vr.IsString)
            return new DicomElement(tag, vr, string.Join('\\', values.Select(v => v switch
            {
                double d => d.ToString("G12", CultureInfo.InvariantCulture),
                float f => f.ToString("G9", CultureInfo.InvariantCulture),
                IFormattable x => x.ToString(null, CultureInfo.InvariantCulture),
                _ => v?.ToString() ?? "",
            })));
        if (values is byte[] bytes) return new DicomElement(tag, vr, new MemoryByteBuffer(bytes));
        using var ms = new MemoryStream();
        using var w = new BinaryWriter(ms);
        foreach (var v in values)
        {
            var d = v is string s ? double.Parse(s, CultureInfo.InvariantCulture) : Convert.ToDouble(v, CultureInfo.InvariantCulture);
            switch (vr.Code)
            {
                case "US" or "OW": w.Write((ushort)d); break;
                case "SS": w.Write((short)d); break;
                case "UL" or "OL" or "AT": w.Write((uint)d); break;
                case "SL": w.Write((int)d); break;
                case "FL" or "OF": w.Write((float)d); break;
                case "FD" or "OD": w.Write(d); break;
                case "SV": w.Write((long)d); break;
                case "UV": w.Write((ulong)d); break;
                default: w.Write((byte)d); break;
            }
        }
        w.Flush();
        return new DicomElement(tag, vr, new MemoryByteBuffer(ms.ToArray()));
    }
}

/// <summary>A sequence of item datasets.</summary>
public sealed class DicomSequence : DicomItem, IEnumerable<DicomDataset>
{
    internal DicomSequence(DicomTag tag, params DicomDataset[] items) : base(tag, DicomVR.SQ) => Items = [.. items];

    public List<DicomDataset> Items { get; }

    public IEnumerator<DicomDataset> GetEnumerator() => Items.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

/// <summary>Encapsulated pixel data: the basic offset table and the fragments (PS3.5 A.4).</summary>
public sealed class DicomFragmentSequence : DicomItem
{
    internal DicomFragmentSequence(DicomTag tag, DicomVR vr) : base(tag, vr) { }

    internal List<uint> OffsetTable { get; } = [];
    public List<IByteBuffer> Fragments { get; } = [];
}

/// <summary>The character sets of Specific Character Set (0008,0005) that this program meets.</summary>
internal static class DicomEncoding
{
    /// <summary>The default repertoire is ASCII; Latin-1 keeps any other byte as it was.</summary>
    public static readonly Encoding Default = Encoding.Latin1;
    private static readonly Encoding Utf8 = new UTF8Encoding(false);

    public static Encoding For(string? specificCharacterSet)
    {
        // Only the first value matters here: code extensions (ISO 2022) are not handled.
        var first = (specificCharacterSet ?? "").Split('\\')[0].Trim();
        return first switch
        {
            "ISO_IR 192" => Utf8,
            _ => Default, // "", ISO_IR 100, and anything else byte for byte
        };
    }
}
