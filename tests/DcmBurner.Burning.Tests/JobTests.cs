using DcmBurner.Core.Publishing;
using FellowOakDicom;
using ICSharpCode.SharpZipLib.Zip;

namespace DcmBurner.Burning.Tests;

/// <summary>One test per job, each through the coordinator the runtime builds, on studies in its archive.</summary>
public class JobTests
{
    [Theory]
    [InlineData("EPSON_PP100", ".JDF", "merge.txt")]
    [InlineData("PRIMERA_BRAVO", ".JRQ", "merge.txt")]
    [InlineData("All Pro Solutions", ".JDF", "merge.dat")]
    [InlineData("RIMAGE", ".job.json", null)]
    public async Task Burn_stages_the_disc_and_writes_the_order_the_publisher_reads(string brand, string order, string? merge)
    {
        await using var site = await Site.Create(brand);

        var disc = Assert.Single(site.Coordinator().Prepare(site.Request(copies: 2)));

        Assert.Equal(Path.Combine(brand == "RIMAGE" ? Path.Combine(site.Queue, "Queue") : site.Jobs, disc.SessionId + order), disc.OrderFile);
        string text = File.ReadAllText(disc.OrderFile);
        Assert.Contains(disc.DataFolder, text);
        Assert.Contains(brand == "RIMAGE" ? "\"Copies\": 2" : "COPIES=2", text);
        Assert.Equal("Wait", site.Session(disc.SessionId)!.Status);

        var images = Directory.GetFiles(Path.Combine(disc.DataFolder, "DICOM"), "*", SearchOption.AllDirectories);
        Assert.Equal(12, images.Length);
        string dump = Site.Dcmdump(Path.Combine(disc.DataFolder, "DICOMDIR"));
        Assert.Contains(@"[DICOM\PAT1\STUDY1\SERIES0\IM2]", dump);
        Assert.True(File.Exists(Path.Combine(disc.DataFolder, "DCMviewer.exe")));
        Assert.True(File.Exists(Path.Combine(disc.DataFolder, "readme.txt")));
        Assert.Contains("OPEN=DCMviewer.exe", File.ReadAllText(Path.Combine(disc.DataFolder, "AUTORUN.INF")));

        string print = Path.Combine(Path.GetDirectoryName(disc.DataFolder)!, "print");
        if (merge != null)
        {
            Assert.Contains("PID1", File.ReadAllText(Path.Combine(print, merge)));
            Assert.True(File.Exists(Path.Combine(print, "multi.lbl")));
        }
        else
        {
            Assert.True(File.Exists(Path.Combine(site.Queue, "Labels", "multi.btw")));
            Assert.Contains("\"LabelMode\": \"MultiPatient\"", text);
        }

        // The licence is not registered here: every disc carries the demo's patient name.
        Assert.NotNull(site.Runtime.Demo);
        Assert.All(images, f => Assert.Equal("DCMburner^Demo", DicomFile.Open(f).Dataset.GetSingleValueOrDefault(DicomTag.PatientName, "")));
    }

    [Fact]
    public async Task Estimate_agrees_with_the_discs_the_burn_makes()
    {
        await using var site = await Site.Create("EPSON_PP100", "CD_Disc_Size=3\nSpanMaxMedia=CD\nSpanOnlyThisMedia=1", side: 512);
        var c = site.Coordinator();

        var estimate = c.Estimate(site.Request());

        Assert.Equal((2, 4, 12), (estimate.PatientCount, estimate.StudyCount, estimate.ImageCount));
        Assert.True(estimate.TotalBytes > estimate.ImageBytes + BurnCoordinator.ReserveBytes);
        var cd = estimate.Media.Single(m => m.Media == Core.Media.MediaType.CD);
        Assert.False(cd.FitsOnOne);
        Assert.Equal(estimate.DiscCount, cd.DiscsNeeded);
        Assert.True(estimate.DiscCount > 1);
        Assert.Equal(estimate.DiscCount, c.Prepare(site.Request()).Count);
    }

    [Fact]
    public async Task Status_files_move_the_job_on_until_it_is_burned_and_reported()
    {
        await using var site = await Site.Create("EPSON_PP100", "MonthReport=1");
        var c = site.Coordinator();
        var disc = Assert.Single(c.Prepare(site.Request()));
        string id = disc.SessionId;

        File.Move(disc.OrderFile, Path.Combine(site.Jobs, id + ".INP"));
        Assert.Equal([id], c.RefreshStatuses());
        Assert.Equal("In-Process", site.Session(id)!.Status);
        Assert.Empty(c.RefreshStatuses());

        File.Move(Path.Combine(site.Jobs, id + ".INP"), Path.Combine(site.Jobs, id + ".DON"));
        c.RefreshStatuses();

        var row = site.Session(id)!;
        Assert.True(row.Finished && row.Status == "Completed");
        Assert.All(site.Runtime.Store.GetStudies("PID0"), s => Assert.True(s.Burned));
        Assert.False(Directory.Exists(Path.GetDirectoryName(disc.DataFolder)));
        Assert.False(File.Exists(Path.Combine(site.Jobs, id + ".DON")));
        var report = Directory.GetFiles(site.Runtime.Paths.ReportFolder, "*.csv").Single();
        Assert.Equal(1 + 4, File.ReadAllLines(report).Count(l => l.Length > 0));
        Assert.Contains(id, File.ReadAllText(report));

        // A finished job can still be taken out of the list.
        Assert.Equal(RemoveJobOutcome.Removed, c.RemoveJob(id).Outcome);
        Assert.Null(site.Session(id));
    }

    [Fact]
    public async Task Retry_remove_and_take_back_of_file_publisher_jobs()
    {
        await using var site = await Site.Create("EPSON_PP100");
        var c = site.Coordinator();
        var discs = c.Prepare(site.Request(PatientMode.SeparatePerPatient));
        Assert.Equal(2, discs.Count);
        var (a, b) = (discs[0].SessionId, discs[1].SessionId);

        // A failed job goes back into the queue.
        File.Move(discs[0].OrderFile, Path.Combine(site.Jobs, a + ".ERR"));
        Assert.True(c.Retry(a));
        Assert.True(File.Exists(discs[0].OrderFile));
        Assert.False(c.Retry(a));

        // A waiting job is withdrawn and deleted.
        Assert.Equal(RemoveJobOutcome.Removed, c.RemoveJob(a).Outcome);
        Assert.False(File.Exists(discs[0].OrderFile));
        Assert.Null(site.Session(a));
        Assert.Equal(RemoveJobOutcome.Unknown, c.RemoveJob(a).Outcome);

        // The Epson cannot be asked to stop: the disc is only forgotten when the user insists, and its
        // files go once the publisher has let go of it.
        File.Move(discs[1].OrderFile, Path.Combine(site.Jobs, b + ".INP"));
        Assert.Equal(RemoveJobOutcome.CannotStop, c.RemoveJob(b).Outcome);
        Assert.Equal(RemoveJobOutcome.RemovedFilesKept, c.RemoveJob(b, force: true).Outcome);
        Assert.Null(site.Session(b));
        c.RefreshStatuses();
        Assert.True(Directory.Exists(Path.GetDirectoryName(discs[1].DataFolder)));
        File.Move(Path.Combine(site.Jobs, b + ".INP"), Path.Combine(site.Jobs, b + ".DON"));
        c.RefreshStatuses();
        Assert.False(Directory.Exists(Path.GetDirectoryName(discs[1].DataFolder)));
    }

    [Fact]
    public async Task AllPro_job_burns_through_the_point_bridge_and_a_running_burn_is_cancelled()
    {
        await using var site = await Site.Create("All Pro Solutions");
        site.Runtime.Zeus.Start();
        var c = site.Coordinator();

        var first = Assert.Single(c.Prepare(site.Request()));
        await site.WaitFor(first.SessionId, s => s?.Status == "Completed");
        Assert.False(Directory.Exists(Path.Combine(site.Jobs, "TempCD", first.SessionId)));
        Assert.Null(site.Runtime.Zeus.Problem);

        var second = Assert.Single(c.Prepare(site.Request(copies: 60)));
        await Site.WaitForFile(Path.Combine(site.Jobs, second.SessionId + ".INP"));
        Assert.Equal(RemoveJobOutcome.CancelRequested, c.RemoveJob(second.SessionId).Outcome);
        Assert.True(File.Exists(Path.Combine(site.Jobs, "TempCD", second.SessionId, BurnCoordinator.CancelRequestedMarker)));
        await site.WaitFor(second.SessionId, s => s == null);
        Assert.Empty(Directory.GetFiles(site.Jobs, second.SessionId + ".*"));
    }

    [Fact]
    public async Task Rimage_job_is_tracked_through_the_bridge_files_retried_and_cancelled_there()
    {
        await using var site = await Site.Create("RIMAGE");
        var c = site.Coordinator();
        var discs = c.Prepare(site.Request(PatientMode.SeparatePerPatient));
        var (a, b) = (discs[0].SessionId, discs[1].SessionId);
        void Status(string folder, string id, string state) =>
            Site.Write(Path.Combine(site.Queue, folder, id + ".status.json"), $$"""{"JobId":"{{id}}","State":"{{state}}","Message":"m"}""");

        Status("Status", a, "RECORDING");
        c.RefreshStatuses();
        Assert.Equal("In-Process", site.Session(a)!.Status);
        Status("Status", a, "FAILED");
        c.RefreshStatuses();
        Assert.Equal(("Error", "m"), (site.Session(a)!.Status, site.Session(a)!.Message));

        // A retry is the same request again under the next job id.
        Assert.True(c.Retry(a));
        Assert.Contains(discs[0].DataFolder, File.ReadAllText(Path.Combine(site.Queue, "Queue", a + "-R2.job.json")));
        Assert.Equal("Wait", site.Session(a)!.Status);
        Status("Completed", a + "-R2", "COMPLETED");
        c.RefreshStatuses();
        Assert.True(site.Session(a)!.Finished);

        // At closing, what the finished job left in the bridge's folders goes; the open job's files and
        // the bridge's own heartbeat stay.
        Site.Write(Path.Combine(site.Queue, "Status", "host.json"), "{}");
        foreach (var id in new[] { a, a + "-R2" })
            File.Move(Path.Combine(site.Queue, "Queue", id + ".job.json"), Path.Combine(site.Queue, "Completed", id + ".job.json"));
        site.Runtime.RunClosingCleanup(removeStudies: false);
        Assert.Empty(Directory.GetFiles(Path.Combine(site.Queue, "Completed")));
        Assert.Equal(["host.json"], Directory.GetFiles(Path.Combine(site.Queue, "Status")).Select(Path.GetFileName));
        Assert.True(File.Exists(Path.Combine(site.Queue, "Queue", b + ".job.json")));
        Assert.True(Directory.Exists(Path.GetDirectoryName(discs[1].DataFolder)));

        Status("Status", b, "RECORDING");
        Assert.Equal(RemoveJobOutcome.CancelRequested, c.RemoveJob(b).Outcome);
        Assert.True(File.Exists(Path.Combine(site.Queue, "Cancel", b + ".cancel.json")));
        c.RefreshStatuses();
        Assert.Equal(RemoveJobOutcome.StillStopping, c.RemoveJob(b).Outcome);
        Status("Status", b, "CANCELLED");
        c.RefreshStatuses();
        Assert.Null(site.Session(b));

        // A waiting job whose order the queue no longer holds is deleted with its staging.
        var gone = Assert.Single(c.Prepare(site.Request()));
        File.Delete(gone.OrderFile);
        Assert.Equal(1, site.Runtime.DeleteWaitingJobs());
        Assert.Null(site.Session(gone.SessionId));
        Assert.False(Directory.Exists(Path.GetDirectoryName(gone.DataFolder)));
    }

    [Fact]
    public async Task Export_writes_one_folder_per_disc_with_and_without_anonymisation()
    {
        await using var site = await Site.Create("EPSON_PP100", "AddDCMextention=1");
        var c = site.Coordinator();
        string target = Path.Combine(site.Root, "export");

        var plain = c.Export(site.Request(PatientMode.SeparatePerPatient), target);
        var anonymous = Assert.Single(c.Export(site.Request(anonymize: true), target));

        Assert.Equal(["DEMO_VERSION", "DEMO_VERSION (2)"], plain.Select(r => Path.GetFileName(r.Folder)));
        Assert.Equal([6, 6], plain.Select(r => r.ImageCount));
        // The DICOMDIR names the files with the extension they were written with.
        Assert.Contains(@"[DICOM\PAT0\STUDY0\SERIES0\IM0.DCM]", Site.Dcmdump(Path.Combine(plain[0].Folder, "DICOMDIR")));
        Assert.True(File.Exists(Path.Combine(plain[0].Folder, "DICOM", "PAT0", "STUDY0", "SERIES0", "IM0.DCM")));
        Assert.Equal("DEMO_VERSION (3)", Path.GetFileName(anonymous.Folder));
        var ds = DicomFile.Open(Directory.GetFiles(Path.Combine(anonymous.Folder, "DICOM"), "*", SearchOption.AllDirectories)[0]).Dataset;
        Assert.Equal(DicomDeidentifier.PatientName, ds.GetSingleValueOrDefault(DicomTag.PatientName, ""));
        Assert.DoesNotContain("1.2.826.0.1.3680043.9.7.", ds.GetSingleValueOrDefault(DicomTag.StudyInstanceUID, ""));
        Assert.Equal(["DEMO_VERSION", "DEMO_VERSION (2)", "DEMO_VERSION (3)"], Directory.GetFileSystemEntries(target).Select(Path.GetFileName).Order());
    }

    [Fact]
    public async Task Encrypted_disc_holds_the_data_in_the_archive_with_the_master_password()
    {
        await using var site = await Site.Create("EPSON_PP100", "UseEncryption=1\nUseMasterPassword=1\nEncryptPassword=Secret-42");

        var disc = Assert.Single(site.Coordinator().Prepare(site.Request()));

        Assert.True(File.Exists(Path.Combine(disc.DataFolder, "unpack.exe")));
        Assert.True(File.Exists(Path.Combine(disc.DataFolder, "start.exe")));
        Assert.False(Directory.Exists(Path.Combine(disc.DataFolder, "DICOM")));
        using var zip = new ZipFile(Path.Combine(disc.DataFolder, DiscEncryptor.ArchiveName)) { Password = "wrong" };
        var entry = zip.GetEntry("DICOMDIR");
        Assert.Throws<ZipException>(() => zip.GetInputStream(entry).ReadByte());
        zip.Password = "Secret-42";
        using var dicomdir = new MemoryStream();
        zip.GetInputStream(entry).CopyTo(dicomdir);
        Assert.Equal("DICM", System.Text.Encoding.ASCII.GetString(dicomdir.ToArray(), 128, 4));

        Assert.NotNull(DiscEncryptor.CheckPassword("Geheim-ä"));
    }

    [Fact]
    public void Publisher_status_readers_and_primera_commands()
    {
        string folder = Path.Combine(Path.GetTempPath(), "status-" + Guid.NewGuid().ToString("N"));
        Site.Write(Path.Combine(folder, "TDBStatus.txt"),
            "[PUBLISHER1]\nNAME=PP-100\nINFO1= STACKER FULL \nINK_C=87\nINK_B=130\nSTACKER1=5\nSTACKER2=-1\n");
        Site.Write(Path.Combine(folder, "SystemStatus.txt"),
            "[System]\nErrorNumber=22\nErrorString=Align the printer\n[Robot]\nName=Bravo 4102\nLeftBin=25\nRightBin=-1\nCartridge1=Color,80\nCartridge2=Black,7\n");

        var epson = EpsonStatus.Read(folder)!;
        Assert.Equal(("PP-100", "STACKER FULL"), (epson.Unit, epson.Info));
        Assert.Equal([87, 0, 0, 0, 0, 100], epson.Ink.Select(i => i.Level));
        Assert.Equal([5, -1, 0, 0], epson.Stackers);

        var primera = PrimeraStatus.Read(folder)!;
        Assert.Equal((22, "Align the printer", "Bravo 4102", 25, -1),
            (primera.ErrorNumber, primera.ErrorText, primera.Robot, primera.LeftBin, primera.RightBin));
        Assert.Equal(["Color:80", "Black:7"], primera.Cartridges.Select(c => c.Type + ":" + c.Level));
        Assert.Equal([false, true], primera.Cartridges.Select(primera.IsLow));
        Assert.Null(PrimeraStatus.Read(Path.Combine(folder, "none")));

        Assert.True(PrimeraCommands.AlignPrinter(folder));
        Assert.False(PrimeraCommands.AlignPrinter(folder));
        Assert.True(PrimeraCommands.CleanCartridges(folder));
        Directory.Delete(folder, true);
    }

    [Fact]
    public async Task An_expired_demo_stops_every_disc_and_every_export()
    {
        await using var site = await Site.Create("EPSON_PP100", patients: 1);
        var r = site.Runtime;
        var settings = Core.Config.AppSettings.Load(r.Paths.SettingsFile);
        var expired = new BurnCoordinator(r.Paths, r.Store, settings, Core.Config.ProfileSettings.Load(r.Paths.ProfilesFolder, ""),
            settings.Publisher!.Value, null, "DCMburner", r.Demo! with { ExpiresUtc = DateTime.UtcNow.AddSeconds(-1) });

        Assert.Throws<BurnPlanException>(() => expired.Prepare(site.Request()));
        Assert.Throws<BurnPlanException>(() => expired.Export(site.Request(), Path.Combine(site.Root, "export")));
        Assert.Empty(r.Store.GetSessions());
        Assert.False(Directory.Exists(Path.Combine(site.Root, "export")));
    }
}
