// Stands in for the fo-dicom library (namespace FellowOakDicom), which no registry serves here:
// written from its callers and the DICOM standard (PS3.5 section 7).
using System.Collections;

namespace FellowOakDicom;

/// <summary>A set of data elements, kept in ascending tag order.</summary>
public class DicomDataset : IEnumerable<DicomItem>
{
    private readonly SortedDictionary<DicomTag, DicomItem> _items = new();

    public DicomDataset() : this(DicomTransferSyntax.ExplicitVRLittleEndian) { }

    public DicomDataset(DicomTransferSyntax internalTransferSyntax) => InternalTransferSyntax = internalTransferSyntax;

    /// <summary>The transfer syntax the dataset was read in, or is to be written in.</summary>
    public DicomTransferSyntax InternalTransferSyntax { get; internal set; }

    public IEnumerator<DicomItem> GetEnumerator() => _items.Values.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    /// <summary>Adds an element of the dictionary VR; the tag must not be present yet.</summary>
    public DicomDataset Add<T>(DicomTag tag, params T[] values)
    {
        if (_items.ContainsKey(tag)) throw new DicomDataException($"{tag} is already in the dataset.");
        return AddOrUpdate(tag, values);
    }

    public DicomDataset AddOrUpdate<T>(DicomTag tag, params T[] values)
    {
        var vr = tag.DictionaryVR;
        if (vr == DicomVR.UN)
        {
            // A tag the dictionary does not know takes a VR that fits its values.
            vr = typeof(T) == typeof(ushort) ? DicomVR.US : typeof(T) == typeof(double) ? DicomVR.FD
                : typeof(T) == typeof(int) ? DicomVR.SL : typeof(T) == typeof(byte) ? DicomVR.OB
                : typeof(T) == typeof(DicomDataset) ? DicomVR.SQ : DicomVR.LO;
        }
        _items[tag] = values is byte[] bytes ? DicomElement.Create(tag, vr, bytes)
            : DicomElement.Create(tag, vr, values.Select(v => v is DicomUID u ? (object)u.UID : v).ToArray());
        return this;
    }

    /// <summary>Puts an item in, replacing one of the same tag.</summary>
    internal void Set(DicomItem item) => _items[item.Tag] = item;

    public bool Contains(DicomTag tag) => _items.ContainsKey(tag);

    public DicomDataset Remove(params DicomTag[] tags)
    {
        foreach (var tag in tags) _items.Remove(tag);
        return this;
    }

    public DicomDataset Remove(Func<DicomItem, bool> selector)
    {
        foreach (var item in _items.Values.Where(selector).ToList()) _items.Remove(item.Tag);
        return this;
    }

    public T? GetDicomItem<T>(DicomTag tag) where T : DicomItem =>
        _items.TryGetValue(tag, out var item) ? item as T : null;

    public DicomSequence GetSequence(DicomTag tag) =>
        GetDicomItem<DicomSequence>(tag) ?? throw new DicomDataException($"{tag} is not a sequence in the dataset.");

    public T[] GetValues<T>(DicomTag tag) =>
        (GetDicomItem<DicomElement>(tag) ?? throw new DicomDataException($"{tag} is not in the dataset.")).Values<T>();

    public bool TryGetValues<T>(DicomTag tag, out T[] values)
    {
        values = [];
        if (GetDicomItem<DicomElement>(tag) is not { } element) return false;
        try
        {
            values = element.Values<T>();
            return true;
        }
        catch (Exception ex) when (ex is DicomDataException or FormatException or InvalidCastException or OverflowException)
        {
            return false;
        }
    }

    public bool TryGetSingleValue<T>(DicomTag tag, out T value)
    {
        value = default!;
        if (!TryGetValues<T>(tag, out var values) || values.Length == 0) return false;
        value = values[0];
        return true;
    }

    public T GetSingleValueOrDefault<T>(DicomTag tag, T defaultValue) =>
        TryGetSingleValue<T>(tag, out var value) ? value : defaultValue;

    /// <summary>The whole value of a string element, all values joined by backslashes.</summary>
    public bool TryGetString(DicomTag tag, out string value)
    {
        value = "";
        if (GetDicomItem<DicomElement>(tag) is not { Text: { } text } element) return false;
        value = element.VR.Trim(text);
        return true;
    }

    /// <summary>A copy holding the same items.</summary>
    internal DicomDataset Clone()
    {
        var copy = new DicomDataset(InternalTransferSyntax);
        foreach (var item in _items.Values) copy.Set(item);
        return copy;
    }
}
