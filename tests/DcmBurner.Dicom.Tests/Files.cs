using System.Diagnostics;
using DcmBurner.Core.Storage;
using DcmBurner.Data;
using DcmBurner.Dicom;
using DcmBurner.Dicom.Import;

namespace DcmBurner.Dicom.Tests;

/// <summary>A temporary folder with DICOM files made by dcmtk's dump2dcm, and the import parts
/// joined as the program joins them.</summary>
public sealed class Files : IDisposable
{
    public Files()
    {
        AppPaths.UseSharedFiles = false;
        Root = Directory.CreateTempSubdirectory("dcm-dicom-").FullName;
        Paths = new AppPaths(Path.Combine(Root, "data"));
        Store = DcmStore.Open(Paths);
        Ingest = new ImageIngest(Paths, Store) { FreeFields = new ScpSettings().FreeFieldMap() };
        Importer = new FolderImporter(Ingest);
    }

    public string Root { get; }
    public AppPaths Paths { get; }
    public DcmStore Store { get; }
    public ImageIngest Ingest { get; }
    public FolderImporter Importer { get; }

    public string In(params string[] parts) => Path.Combine([Root, .. parts]);

    /// <summary>Writes the dump lines as a DICOM file; "=name" values read binary data from a file.</summary>
    public string Make(string path, IEnumerable<string> lines)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var dump = In(Guid.NewGuid().ToString("N") + ".dump");
        File.WriteAllLines(dump, lines);
        var p = Process.Start(new ProcessStartInfo("dump2dcm", ["-q", dump, path]) { RedirectStandardError = true })!;
        var err = p.StandardError.ReadToEnd();
        p.WaitForExit();
        File.Delete(dump);
        Assert.True(p.ExitCode == 0, err);
        return path;
    }

    /// <summary>A 16-bit CT image of 256 x 256 (over 64 KiB of pixels), pixel i = i % 4096.</summary>
    public string Ct(string path, string study, string sop, string patient, bool withSeries = true)
    {
        var raw = In("ct.raw");
        if (!File.Exists(raw)) File.WriteAllBytes(raw, CtPixels());
        var lines = new List<string>
        {
            "(0002,0010) UI =LittleEndianExplicit",
            "(0008,0016) UI 1.2.840.10008.5.1.4.1.1.2",
            $"(0008,0018) UI {sop}",
            "(0008,0060) CS [CT]",
            "(0008,0070) LO [Maker]",
            $"(0010,0010) PN [{patient}^Test]",
            $"(0010,0020) LO [{patient}]",
            $"(0020,000d) UI {study}",
            "(0028,0002) US 1",
            "(0028,0004) CS [MONOCHROME2]",
            "(0028,0010) US 256",
            "(0028,0011) US 256",
            "(0028,0100) US 16",
            "(0028,0101) US 12",
            "(0028,0102) US 11",
            "(0028,0103) US 0",
            $"(7fe0,0010) OW ={raw}",
        };
        if (withSeries) lines.Add($"(0020,000e) UI {study}.1");
        return Make(path, lines);
    }

    public static byte[] CtPixels()
    {
        var b = new byte[256 * 256 * 2];
        for (var i = 0; i < 256 * 256; i++) { b[i * 2] = (byte)(i % 4096); b[i * 2 + 1] = (byte)(i % 4096 >> 8); }
        return b;
    }

    public void Dispose()
    {
        try { Directory.Delete(Root, true); } catch (IOException) { }
    }
}
