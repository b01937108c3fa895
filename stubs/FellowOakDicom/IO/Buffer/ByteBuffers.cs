// Stands in for the fo-dicom library (namespace FellowOakDicom.IO.Buffer), which no registry serves here:
// written from its callers.
namespace FellowOakDicom.IO.Buffer;

/// <summary>The bytes of a value.</summary>
public interface IByteBuffer
{
    byte[] Data { get; }
}

public sealed class MemoryByteBuffer : IByteBuffer
{
    public MemoryByteBuffer(byte[] data) => Data = data;

    public byte[] Data { get; }
}

/// <summary>A value left in its file by <see cref="FileReadOption.SkipLargeTags"/>: read when first asked for.</summary>
internal sealed class FileByteBuffer(string path, long offset, long length) : IByteBuffer
{
    private byte[]? _data;

    public byte[] Data => _data ??= Load();

    private byte[] Load()
    {
        using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        fs.Position = offset;
        var data = new byte[length];
        fs.ReadExactly(data);
        return data;
    }
}
