using DcmBurner.Core.Config;
using DcmBurner.Core.Publishing;
using DcmBurner.Runtime;

namespace DcmBurner.Burning.Tests;

/// <summary>The rules the jobs rest on: spanning, label and merge text, status detection, take-back.</summary>
public class RuleTests
{
    private sealed class Sync<T>(Action<T> report) : IProgress<T>
    {
        public void Report(T value) => report(value);
    }

    [Fact]
    public async Task Spanning_cuts_the_selection_into_numbered_discs_that_each_fit_and_hold_their_own_images()
    {
        await using var site = await Site.Create("EPSON_PP100", "CD_Disc_Size=3\nSpanMaxMedia=CD\nSpanOnlyThisMedia=1", side: 512);
        var c = site.Coordinator();

        var discs = c.Prepare(site.Request());
        var perPatient = c.Plan(site.Request(PatientMode.SeparatePerPatient));

        Assert.Equal(Enumerable.Range(1, discs.Count).Select(n => $"CD {n}/{discs.Count}"), discs.Select(d => d.Plan.Label));
        Assert.Equal(12, discs.Sum(d => Directory.GetFiles(Path.Combine(d.DataFolder, "DICOM"), "*", SearchOption.AllDirectories).Length));
        Assert.All(discs, d =>
        {
            Assert.True(DiscBuilder.DirectorySize(d.DataFolder) <= d.Plan.CapacityBytes);
            Assert.Equal(d.Plan.Items.Count, Site.Dcmdump(Path.Combine(d.DataFolder, "DICOMDIR")).Split("ReferencedFileID").Length - 1);
            Assert.Contains($"REPLACE_FIELD={Path.Combine(Path.GetDirectoryName(d.DataFolder)!, "print", "merge.txt")}", File.ReadAllText(d.OrderFile));
        });
        Assert.All(perPatient, p => Assert.Single(p.Images.Select(i => i.PatientId).Distinct()));
        Assert.Equal(2, perPatient.Select(p => p.Images[0].PatientId).Distinct().Count());
    }

    [Fact]
    public async Task With_spreading_off_a_selection_that_needs_two_discs_is_refused_by_estimate_and_burn()
    {
        await using var site = await Site.Create("EPSON_PP100", "CD_Disc_Size=3\nSpanMaxMedia=CD\nSpanOnlyThisMedia=1\nSpanMedia=0", side: 512);
        var c = site.Coordinator();

        Assert.Contains("spreading over several discs is off", Assert.Throws<BurnPlanException>(() => c.Estimate(site.Request())).Message);
        Assert.Contains("spreading over several discs is off", Assert.Throws<BurnPlanException>(() => c.Prepare(site.Request())).Message);
    }

    [Theory]
    [InlineData("EPSON_PP100", "VOLUME_LABEL=MYDISC", "Studycount=2")]
    [InlineData("PRIMERA_BRAVO", "VolumeName=DCMburner", "\"PID0\",")]
    [InlineData("All Pro Solutions", "VOLUME_LABEL=DCMburner", "\"PID0\",")]
    public async Task Label_merge_file_and_volume_label_follow_the_publisher(string brand, string volume, string merge)
    {
        await using var site = await Site.Create(brand, "Media_Label_name=MYDISC", patients: 1);

        var disc = Assert.Single(site.Coordinator().Prepare(site.Request()));

        string print = Path.Combine(Path.GetDirectoryName(disc.DataFolder)!, "print");
        var kind = site.Coordinator().Writer.Kind;
        string text = File.ReadAllText(Path.Combine(print, Core.Burning.MergeFiles.FileName(kind)));
        Assert.Contains(merge, text);
        Assert.Contains(volume, File.ReadAllText(disc.OrderFile));
        Assert.True(disc.SinglePatient);
        Assert.True(File.Exists(Path.Combine(print, "single.lbl")));
    }

    [Fact]
    public void Status_detection_reads_each_publishers_signal_files_and_the_later_one_wins()
    {
        string folder = Path.Combine(Path.GetTempPath(), "detect-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        foreach (var kind in new[] { PublisherKind.Epson, PublisherKind.Primera, PublisherKind.AllProSolutions })
        {
            var f = JobWriters.For(kind).StatusFiles;
            var expected = new (string? Ext, string Status)[]
            {
                (f.Waiting, "Wait"), (f.Preprocessing, "Preprocessing"), (f.InProcess, "In-Process"),
                (f.Completed, "Completed"), (f.Error, "Error"), (f.Paused, "Pausing"),
            };
            Assert.Null(BurnCoordinator.DetectStatus(folder, "1", f));
            foreach (var (ext, status) in expected.Where(e => e.Ext != null))
            {
                File.WriteAllText(Path.Combine(folder, "1" + ext), "");
                Assert.Equal(status, BurnCoordinator.DetectStatus(folder, "1", f));
            }
            foreach (var file in Directory.GetFiles(folder)) File.Delete(file);
        }
        Directory.Delete(folder);
    }

    [Fact]
    public void Zeus_job_list_takes_the_media_number_and_speed_of_each_disc_type()
    {
        var settings = new PointSettings("", new Dictionary<int, string> { [32] = "6x", [64] = "4x" }, false, false, false);
        string List(string type) => PointJobList.Build(PointOrder.Parse($"JOB_ID=7\nDATA=/d\nDISC_TYPE={type}"), settings);

        Assert.Contains("MediaType 32\r\nMaxSpeed 6x", List("BD"));
        Assert.Contains("MediaType 64\r\nMaxSpeed 4x", List("BD_DL"));
    }

    [Fact]
    public async Task Primera_completion_waits_for_the_batch_and_reports_rejected_discs()
    {
        await using var site = await Site.Create("PRIMERA_BRAVO", patients: 1);
        var c = site.Coordinator();
        var disc = Assert.Single(c.Prepare(site.Request()));
        string id = disc.SessionId, pjl = Path.Combine(site.Jobs, id + ".PJL");
        File.Move(disc.OrderFile, Path.Combine(site.Jobs, id + ".DON"));

        Site.Write(pjl, "[JobStatus]\nJobState=1\nState=5\nBadDiscs=1\nReasons=Drive 2 failed\n");
        c.RefreshStatuses();
        Assert.Equal("Wait", site.Session(id)!.Status);

        Site.Write(pjl, "[JobStatus]\nJobState=2\nState=10\nBadDiscs=1\nReasons=Drive 2 failed\n");
        c.RefreshStatuses();
        var row = site.Session(id)!;
        Assert.Equal(("Completed", "Completed, but 1 disc(s) were rejected. - Drive 2 failed"), (row.Status, row.Message));
        Assert.False(File.Exists(pjl));
    }

    [Fact]
    public async Task A_disc_that_fails_takes_back_the_discs_prepared_before_it()
    {
        // The second patient has no birth date to encrypt his disc with.
        await using var site = await Site.Create("EPSON_PP100", "UseEncryption=1\nUseMasterPassword=0", birthDates: false);

        var ex = Assert.Throws<BurnPlanException>(() => site.Coordinator().Prepare(site.Request(PatientMode.SeparatePerPatient)));

        Assert.IsType<EncryptionException>(ex.InnerException);
        Assert.Contains("1 disc(s)", ex.Message);
        Assert.Empty(Directory.GetFiles(site.Jobs, "*.JDF"));
        Assert.Equal("Error", Assert.Single(site.Runtime.Store.GetSessions()).Status);
        Assert.Empty(Directory.GetDirectories(Path.Combine(site.Jobs, "TempCD")));
    }

    [Fact]
    public async Task A_cancel_takes_back_only_the_disc_being_prepared()
    {
        await using var site = await Site.Create("EPSON_PP100");
        using var cts = new CancellationTokenSource();

        Assert.ThrowsAny<OperationCanceledException>(() => site.Coordinator().Prepare(site.Request(PatientMode.SeparatePerPatient),
            new Sync<PrepareProgress>(p => { if (p.Disc == 2) cts.Cancel(); }), cts.Token));

        var kept = Assert.Single(site.Runtime.Store.GetSessions());
        Assert.Equal("Wait", kept.Status);
        Assert.Equal([kept.SessionId + ".JDF"], Directory.GetFiles(site.Jobs, "*.JDF").Select(Path.GetFileName));
        Assert.Equal([kept.SessionId], Directory.GetDirectories(Path.Combine(site.Jobs, "TempCD")).Select(Path.GetFileName));
    }

    [Fact]
    public async Task A_cancelled_auto_burn_tick_keeps_its_due_patients_for_the_next()
    {
        await using var site = await Site.Create("EPSON_PP100", "autoburn=1");
        var r = site.Runtime;
        var profiles = new ProfileStore(r.Paths.ProfilesFolder);
        var profile = profiles.Load(ProfileStore.DefaultName);
        profile.AutoBurn = true;
        profiles.Save(profile);
        using var cts = new CancellationTokenSource();
        var now = DateTime.UtcNow;
        using var auto = new AutoBurnService(r.Ingest, profiles, src => { cts.Cancel(); return r.CreateCoordinator(src); },
            () => AppSettings.Load(r.Paths.SettingsFile), () => now);
        r.Cleaner.RemoveStudies(site.Studies);
        await r.Importer.ImportAsync(Path.Combine(site.Root, "in"));
        now = now.AddMinutes(1);

        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => auto.TickAsync(cts.Token));
        Assert.Equal(2, auto.Snapshot().Pending);
        Assert.Equal(2, (await auto.TickAsync()).Count(o => o.Started));
    }
}
