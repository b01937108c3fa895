using System.Diagnostics;
using System.Net.Sockets;
using System.Text;
using DcmBurner.Core.Storage;
using DcmBurner.Data;
using DcmBurner.Dicom;
using DcmBurner.Web.Remote;
using FellowOakDicom;
using FellowOakDicom.Network;
using Xunit;

namespace DcmBurner.Network.Tests;

/// <summary>dcmtk's dcmqrscp as the remote archive: it holds the two test studies.</summary>
public sealed class Archive : IDisposable
{
    public const int Port = 11102;
    private readonly string _dir = Directory.CreateTempSubdirectory("dcmnet-qr-").FullName;
    private readonly Process _qr;

    public Archive()
    {
        var db = Directory.CreateDirectory(Path.Combine(_dir, "db")).FullName;
        var config = Path.Combine(_dir, "qr.cfg");
        File.WriteAllText(config, $"""
            NetworkTCPPort = {Port}
            MaxPDUSize = 16384
            MaxAssociations = 4
            HostTable BEGIN
            HostTable END
            VendorTable BEGIN
            VendorTable END
            AETable BEGIN
            QRSCP {db} RW (100, 100mb) ANY
            AETable END
            """);
        _qr = Process.Start("dcmqrscp", ["-c", config]);
        for (var i = 0; i < 100 && Dcm.Exit("echoscu", ["-aec", "QRSCP", "127.0.0.1", $"{Port}"]) != 0; i++) Thread.Sleep(100);
        Dcm.Run("storescu", ["-aec", "QRSCP", "127.0.0.1", $"{Port}", .. Dcm.Files(_dir)]);
    }

    public void Dispose()
    {
        _qr.Kill(true);
        _qr.WaitForExit();
        Directory.Delete(_dir, true);
    }
}

/// <summary>Two studies of one image each, in Latin-1 and in UTF-8, made by dcmtk's dump2dcm.</summary>
public static class Dcm
{
    public static readonly (string Study, string Sop, string Charset, string Name)[] Instances =
    [
        ("1.2.826.0.1.3680043.10.1.1", "1.2.826.0.1.3680043.10.1.1.1.1", "ISO_IR 100", "Müller^Jörg"),
        ("1.2.826.0.1.3680043.10.1.2", "1.2.826.0.1.3680043.10.1.2.1.1", "ISO_IR 192", "Иванов^Иван"),
    ];

    public static string[] Files(string dir) => Instances.Select(i =>
    {
        var dump = Path.Combine(dir, i.Sop + ".txt");
        File.WriteAllText(dump, $"""
            (0002,0010) UI =LittleEndianExplicit
            (0008,0005) CS [{i.Charset}]
            (0008,0016) UI =SecondaryCaptureImageStorage
            (0008,0018) UI {i.Sop}
            (0008,0020) DA [20240105]
            (0008,0060) CS [OT]
            (0010,0010) PN [{i.Name}]
            (0010,0020) LO [PID{i.Sop[^5]}]
            (0020,000d) UI {i.Study}
            (0020,000e) UI {i.Study}.1
            (0020,0013) IS [1]
            (0028,0002) US 1
            (0028,0004) CS [MONOCHROME2]
            (0028,0010) US 2
            (0028,0011) US 2
            (0028,0100) US 8
            (0028,0101) US 8
            (0028,0102) US 7
            (0028,0103) US 0
            (7fe0,0010) OB 01\02\03\04
            """, i.Charset == "ISO_IR 100" ? Encoding.Latin1 : new UTF8Encoding(false));
        Run("dump2dcm", ["-q", dump, dump + ".dcm"]);
        return dump + ".dcm";
    }).ToArray();

    public static void Run(string program, string[] args) =>
        Assert.True(Exit(program, args, out var output) == 0, $"{program}: {output}");

    public static int Exit(string program, string[] args) => Exit(program, args, out _);

    private static int Exit(string program, string[] args, out string output)
    {
        var start = new ProcessStartInfo(program, args) { RedirectStandardOutput = true, RedirectStandardError = true };
        using var p = Process.Start(start)!;
        var stdout = p.StandardOutput.ReadToEndAsync();
        output = p.StandardError.ReadToEnd();
        p.WaitForExit();
        output += stdout.Result;
        return p.ExitCode;
    }
}

public sealed class NetworkTests : IClassFixture<Archive>, IDisposable
{
    private readonly AppPaths _paths;
    private readonly DcmStore _store;
    private readonly ImageIngest _ingest;

    public NetworkTests(Archive _)
    {
        AppPaths.UseSharedFiles = false;
        _paths = new AppPaths(Directory.CreateTempSubdirectory("dcmnet-").FullName);
        _store = DcmStore.Open(_paths);
        _ingest = new ImageIngest(_paths, _store);
    }

    public void Dispose()
    {
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        Directory.Delete(_paths.Root, true);
    }

    private static RemoteNode Node(string ae, int port) =>
        new() { Name = "peer", AeTitle = ae, Host = "127.0.0.1", Port = port };

    private static DicomReceiverOptions Options(int port, bool requireCalled = true, params string[] allowed) =>
        new("DCMB", port, requireCalled, allowed);

    [Fact]
    public void Receiver_StoresWhatStorescuSends_InBothCharacterSets()
    {
        using (new DicomReceiver(_ingest, Options(11100), _ => { }))
        {
            Dcm.Run("storescu", ["-aet", "MODALITY", "-aec", "DCMB", "127.0.0.1", "11100", .. Dcm.Files(_paths.TempFolder)]);
            // A port in use is an error the runtime shows.
            Assert.ThrowsAny<SocketException>(() => new DicomReceiver(_ingest, Options(11100), _ => { }));
        }
        foreach (var i in Dcm.Instances)
        {
            var file = DicomFile.Open(Path.Combine(_paths.ImagesFolder, _store.FindImageFile(i.Sop)!));
            Assert.Equal(i.Name, file.Dataset.GetSingleValueOrDefault(DicomTag.PatientName, ""));
        }
        Assert.Equal(["MODALITY"], _store.GetSourceAes([.. Dcm.Instances.Select(i => i.Study)]));
    }

    [Fact]
    public async Task Receiver_AnswersEcho_AndRefusesAnotherCalledOrAnUnlistedCallingAe()
    {
        using var strict = new DicomReceiver(_ingest, Options(11101, true, "GOOD"), _ => { });
        using var open = new DicomReceiver(_ingest, Options(11104, false), _ => { });
        var good = new RemoteQuery(() => "GOOD");
        Assert.True(await good.EchoAsync(Node("DCMB", 11101)));
        Assert.True(await new RemoteQuery(() => "ANYONE").EchoAsync(Node("OTHER", 11104)));

        var called = await Assert.ThrowsAsync<RemoteException>(() => good.EchoAsync(Node("OTHER", 11101)));
        var calling = await Assert.ThrowsAsync<RemoteException>(() => new RemoteQuery(() => "STRANGER").EchoAsync(Node("DCMB", 11101)));
        Assert.Contains(nameof(DicomRejectReason.CalledAENotRecognized), called.Message);
        Assert.Contains(nameof(DicomRejectReason.CallingAENotRecognized), calling.Message);
    }

    [Fact]
    public async Task RemoteQuery_EchoesAndFindsOnDcmqrscp()
    {
        var query = new RemoteQuery(() => "DCMB");
        Assert.True(await query.EchoAsync(Node("QRSCP", Archive.Port)));
        var found = await query.FindStudiesAsync(Node("QRSCP", Archive.Port), new RemoteCriteria { PatientId = "PID*" });
        Assert.Equal(Dcm.Instances.Select(i => (i.Study, i.Name)).Order(),
            found.Studies.Select(s => (s.StudyUid, s.PatientName)).Order());
        await Assert.ThrowsAsync<RemoteException>(() => query.EchoAsync(Node("QRSCP", 11105)));
    }
}
