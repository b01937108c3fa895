using System.Collections.Concurrent;
using System.Diagnostics;
using DcmBurner.Core.Storage;
using DcmBurner.Runtime;
using FellowOakDicom;
using FellowOakDicom.Imaging;
using FellowOakDicom.IO.Buffer;

namespace DcmBurner.Burning.Tests;

/// <summary>
/// A data root with settings, a profile and studies imported into the archive, and the runtime on it,
/// which builds the burn coordinators.
/// </summary>
internal sealed class Site : IAsyncDisposable
{
    public string Root { get; } = Path.Combine(Path.GetTempPath(), "burn-" + Guid.NewGuid().ToString("N"));
    public string Jobs => Path.Combine(Root, "jobs");
    public string Queue => Path.Combine(Root, "rimage");
    public DcmBurnerRuntime Runtime { get; private set; } = null!;
    public ConcurrentQueue<string> Log { get; } = new();

    /// <summary>Two studies of three images per patient; <paramref name="side"/> sets the image size.</summary>
    public static async Task<Site> Create(string brand, string settings = "", int patients = 2, int side = 32,
                                          bool birthDates = true)
    {
        AppPaths.UseSharedFiles = false;
        var site = new Site();
        var paths = new AppPaths(Path.Combine(site.Root, "data"));
        string ext = brand == "RIMAGE" ? ".btw" : ".lbl";
        string labels = Path.Combine(site.Root, "labels");
        Write(Path.Combine(paths.SettingsFile),
            $"[Main]\nBrandOfBurner={brand}\nJobFolder={site.Jobs}\nRimageQueueRoot={site.Queue}\n" +
            $"CDsdk={Repo("stubs/CDsdk/CDsdk")}\nDisc_Type=CD\n{settings}\n");
        string profile = Path.Combine(paths.ProfilesFolder, "Default");
        Write(Path.Combine(site.Root, "viewer", "DCMviewer.exe"), "viewer");
        Write(Path.Combine(profile, "FilesCopyToCD", "readme.txt"), "extra");
        Write(Path.Combine(labels, "single" + ext), "label");
        Write(Path.Combine(labels, "multi" + ext), "label");
        Write(Path.Combine(profile, "profile.ini"),
            $"[Profile]\nLiteViewerFolder={Path.Combine(site.Root, "viewer")}\n" +
            $"CDLabelSinglePatient={Path.Combine(labels, "single" + ext)}\nCDLabelMultiPatient={Path.Combine(labels, "multi" + ext)}\n");
        Write(Path.Combine(paths.EncryptToolFolder, "unpack.exe"), "unpack tool");

        site.Runtime = new DcmBurnerRuntime(new RuntimeOptions { Paths = paths, Log = site.Log.Enqueue });

        string input = Path.Combine(site.Root, "in");
        Directory.CreateDirectory(input);
        for (int p = 0; p < patients; p++)
            for (int s = 0; s < 2; s++)
                for (int i = 0; i < 3; i++)
                    WriteImage(Path.Combine(input, $"{p}{s}{i}.dcm"), p, s, i, side, birthDates || p == 0);
        var report = await site.Runtime.Importer.ImportAsync(input);
        Assert.Equal(patients * 6, report.Imported);
        return site;
    }

    public BurnCoordinator Coordinator() => Runtime.CreateCoordinator(null)!;

    public List<string> Studies => Runtime.Store.GetStudyInventory().Select(s => s.StudyUid).ToList();

    public BurnRequest Request(PatientMode mode = PatientMode.Combine, int copies = 1, bool anonymize = false) =>
        new() { StudyUids = Studies, Mode = mode, Copies = copies, Anonymize = anonymize };

    public DcmBurner.Core.Storage.BurnSessionRow? Session(string id) =>
        Runtime.Store.GetSessions().FirstOrDefault(s => s.SessionId == id);

    /// <summary>Refreshes until the job has the status, as the runtime's job loop does.</summary>
    public async Task WaitFor(string id, Func<BurnSessionRow?, bool> done, int seconds = 60)
    {
        var c = Coordinator();
        for (var until = DateTime.UtcNow.AddSeconds(seconds); !done(Session(id)); await Task.Delay(200))
        {
            Assert.True(DateTime.UtcNow < until, "timed out; log: " + string.Join("\n", Log));
            c.RefreshStatuses();
        }
    }

    public static async Task WaitForFile(string path, int seconds = 60)
    {
        for (var until = DateTime.UtcNow.AddSeconds(seconds); !File.Exists(path); await Task.Delay(100))
            Assert.True(DateTime.UtcNow < until, "no " + path);
    }

    public static string Repo(string relative)
    {
        for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir != null; dir = dir.Parent)
            if (File.Exists(Path.Combine(dir.FullName, relative)))
                return Path.Combine(dir.FullName, relative);
        throw new FileNotFoundException(relative);
    }

    public static string Dcmdump(string file)
    {
        using var p = Process.Start(new ProcessStartInfo("dcmdump", $"\"{file}\"") { RedirectStandardOutput = true })!;
        string text = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        Assert.Equal(0, p.ExitCode);
        return text;
    }

    public static void Write(string path, string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
    }

    private static void WriteImage(string path, int p, int s, int i, int side, bool birthDate)
    {
        string root = "1.2.826.0.1.3680043.9.7." + p;
        var ds = new DicomDataset();
        ds.Add(DicomTag.SOPClassUID, DicomUID.CTImageStorage);
        ds.Add(DicomTag.SOPInstanceUID, $"{root}.{s}.1.{i}");
        ds.Add(DicomTag.StudyInstanceUID, $"{root}.{s}");
        ds.Add(DicomTag.SeriesInstanceUID, $"{root}.{s}.1");
        ds.Add(DicomTag.PatientName, $"Patient^Number{p}");
        ds.Add(DicomTag.PatientID, $"PID{p}");
        if (birthDate) ds.Add(DicomTag.PatientBirthDate, "19700101");
        ds.Add(DicomTag.StudyDate, $"2024010{s + 1}");
        ds.Add(DicomTag.StudyDescription, $"Study {s}");
        ds.Add(DicomTag.Modality, "CT");
        ds.Add(DicomTag.InstanceNumber, (i + 1).ToString());
        ds.Add(DicomTag.Rows, (ushort)side);
        ds.Add(DicomTag.Columns, (ushort)side);
        ds.Add(DicomTag.SamplesPerPixel, (ushort)1);
        ds.Add(DicomTag.BitsAllocated, (ushort)8);
        ds.Add(DicomTag.BitsStored, (ushort)8);
        ds.Add(DicomTag.HighBit, (ushort)7);
        ds.Add(DicomTag.PixelRepresentation, (ushort)0);
        ds.Add(DicomTag.PhotometricInterpretation, "MONOCHROME2");
        var pixels = new byte[side * side];
        Random.Shared.NextBytes(pixels);
        DicomPixelData.Create(ds, true).AddFrame(new MemoryByteBuffer(pixels));
        new DicomFile(ds).Save(path);
    }

    public async ValueTask DisposeAsync()
    {
        await Runtime.DisposeAsync();
        try { Directory.Delete(Root, recursive: true); } catch (IOException) { }
    }
}
