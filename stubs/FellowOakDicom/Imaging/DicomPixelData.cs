// Stands in for the fo-dicom library (namespace FellowOakDicom.Imaging), which no registry serves here:
// written from its callers and the DICOM standard (PS3.3 C.7.6.3 image pixel module, PS3.5 8 and A.4).
using FellowOakDicom.IO.Buffer;

namespace FellowOakDicom.Imaging;

public enum PixelRepresentation
{
    Unsigned = 0,
    Signed = 1,
}

public enum PlanarConfiguration
{
    Interleaved = 0,
    Planar = 1,
}

public sealed class PhotometricInterpretation
{
    private PhotometricInterpretation(string value) => Value = value;

    public string Value { get; }

    internal static PhotometricInterpretation Parse(string value) => new(value.Trim());
}

/// <summary>The frames of a dataset's pixel data, native or encapsulated, with the image geometry.</summary>
public abstract class DicomPixelData
{
    private protected DicomPixelData(DicomDataset dataset) => Dataset = dataset;

    internal DicomDataset Dataset { get; }

    public int Width => Dataset.GetSingleValueOrDefault(DicomTag.Columns, 0);
    public int Height => Dataset.GetSingleValueOrDefault(DicomTag.Rows, 0);
    public int SamplesPerPixel => Dataset.GetSingleValueOrDefault(DicomTag.SamplesPerPixel, 1);
    public int BitsAllocated => Dataset.GetSingleValueOrDefault(DicomTag.BitsAllocated, 8);
    public int BitsStored => Dataset.GetSingleValueOrDefault(DicomTag.BitsStored, BitsAllocated);
    public int HighBit => Dataset.GetSingleValueOrDefault(DicomTag.HighBit, BitsStored - 1);

    public PixelRepresentation PixelRepresentation =>
        (PixelRepresentation)Dataset.GetSingleValueOrDefault(DicomTag.PixelRepresentation, 0);

    public PlanarConfiguration PlanarConfiguration =>
        (PlanarConfiguration)Dataset.GetSingleValueOrDefault(DicomTag.PlanarConfiguration, 0);

    public PhotometricInterpretation PhotometricInterpretation =>
        PhotometricInterpretation.Parse(Dataset.GetSingleValueOrDefault(DicomTag.PhotometricInterpretation, "MONOCHROME2"));

    public int NumberOfFrames => Math.Max(1, Dataset.GetSingleValueOrDefault(DicomTag.NumberOfFrames, 1));

    /// <summary>Bytes of one uncompressed frame; 4:2:2 colour stores two samples per pixel (C.7.6.3.1.2).</summary>
    internal int UncompressedFrameSize =>
        BitsAllocated == 1 ? (Width * Height * SamplesPerPixel + 7) / 8
            : Width * Height * (PhotometricInterpretation.Value.EndsWith("_422", StringComparison.Ordinal) ? 2 : SamplesPerPixel) * (BitsAllocated / 8);

    public abstract IByteBuffer GetFrame(int frame);

    public abstract void AddFrame(IByteBuffer data);

    private protected void CheckFrame(int frame)
    {
        if (frame < 0 || frame >= NumberOfFrames)
            throw new ArgumentOutOfRangeException(nameof(frame), $"The image has {NumberOfFrames} frame(s).");
    }

    private protected void CountFrame(int frames)
    {
        // Single-frame images need no Number of Frames; it is written once there are more.
        if (frames > 1 || Dataset.Contains(DicomTag.NumberOfFrames))
            Dataset.AddOrUpdate(DicomTag.NumberOfFrames, frames.ToString());
    }

    /// <summary>The pixel data of the dataset; with <paramref name="newPixelData"/> an empty one
    /// (native or encapsulated after the dataset's transfer syntax) that frames are added to.</summary>
    public static DicomPixelData Create(DicomDataset dataset, bool newPixelData = false)
    {
        if (newPixelData)
        {
            if (dataset.InternalTransferSyntax.IsEncapsulated)
                dataset.Set(new DicomFragmentSequence(DicomTag.PixelData, DicomVR.OB));
            else
                dataset.Set(new DicomElement(DicomTag.PixelData,
                    dataset.GetSingleValueOrDefault(DicomTag.BitsAllocated, 8) > 8 ? DicomVR.OW : DicomVR.OB,
                    new MemoryByteBuffer([])));
            dataset.Remove(DicomTag.NumberOfFrames);
        }
        return dataset.GetDicomItem<DicomItem>(DicomTag.PixelData) switch
        {
            DicomFragmentSequence f => new EncapsulatedPixelData(dataset, f),
            DicomElement e => new NativePixelData(dataset, e),
            _ => throw new DicomDataException("The dataset has no pixel data."),
        };
    }

    private sealed class NativePixelData(DicomDataset dataset, DicomElement element) : DicomPixelData(dataset)
    {
        public override IByteBuffer GetFrame(int frame)
        {
            CheckFrame(frame);
            var size = UncompressedFrameSize;
            var data = element.Buffer.Data;
            if ((long)(frame + 1) * size > data.Length)
                throw new DicomDataException($"The pixel data holds {data.Length} bytes, too few for frame {frame}.");
            return new MemoryByteBuffer(data.AsSpan(frame * size, size).ToArray());
        }

        public override void AddFrame(IByteBuffer data)
        {
            var old = element.Buffer.Data;
            var size = UncompressedFrameSize;
            var frames = size > 0 ? old.Length / size + 1 : 1;
            element = new DicomElement(DicomTag.PixelData, element.VR, new MemoryByteBuffer([.. old, .. data.Data]));
            Dataset.Set(element);
            CountFrame(frames);
        }
    }

    private sealed class EncapsulatedPixelData(DicomDataset dataset, DicomFragmentSequence fragments) : DicomPixelData(dataset)
    {
        public override IByteBuffer GetFrame(int frame)
        {
            CheckFrame(frame);
            var list = fragments.Fragments;
            var frames = NumberOfFrames;
            if (frames == 1) return Join(list);
            if (fragments.OffsetTable.Count == frames)
            {
                // Offsets count from the first fragment's item tag.
                var start = fragments.OffsetTable[frame];
                var end = frame + 1 < frames ? fragments.OffsetTable[frame + 1] : uint.MaxValue;
                var parts = new List<IByteBuffer>();
                long position = 0;
                foreach (var f in list)
                {
                    if (position >= start && position < end) parts.Add(f);
                    position += ItemSize(f);
                }
                return Join(parts);
            }
            if (list.Count == frames) return list[frame];
            throw new DicomDataException($"Cannot tell which of the {list.Count} fragments belong to frame {frame}.");
        }

        public override void AddFrame(IByteBuffer data)
        {
            fragments.OffsetTable.Add((uint)fragments.Fragments.Sum(ItemSize));
            fragments.Fragments.Add(data);
            CountFrame(fragments.Fragments.Count);
        }

        /// <summary>A fragment's item: tag and length (8 bytes), then the value padded to even length.</summary>
        private static long ItemSize(IByteBuffer f) => 8L + f.Data.Length + (f.Data.Length & 1);

        private static IByteBuffer Join(List<IByteBuffer> parts) =>
            parts.Count == 1 ? parts[0] : new MemoryByteBuffer(parts.SelectMany(p => p.Data).ToArray());
    }
}
