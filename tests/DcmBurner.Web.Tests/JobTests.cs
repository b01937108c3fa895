using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json;
using DcmBurner.Core.Config;
using DcmBurner.Dicom;
using FellowOakDicom;

namespace DcmBurner.Web.Tests;

/// <summary>One test per job of the host.</summary>
public sealed class JobTests
{
    private const string Study2 = "1.2.826.0.1.3680043.9.7777.2";
    private const string Study8 = "1.2.826.0.1.3680043.9.7777.8";

    [Fact]
    public async Task Start_RunsReceiverAndWebOnTheDemoData()
    {
        await using var h = await TestHost.StartAsync(11301, admin: false);
        var st = h.Runtime.Status();
        Assert.True(st.ReceiverListening, st.ReceiverError);
        Assert.Equal(11351, st.ReceiverPort);
        Assert.True(st.WebRunning);
        Assert.Equal(8, st.Studies);
        Assert.True(st.License.IsDemo);
        Assert.NotNull(st.DemoMinutesLeft);
        var first = await h.GetJsonAsync("/api/first-run");
        Assert.True(first.GetProperty("firstRun").GetBoolean());
    }

    [Fact]
    public async Task Users_SignInManageAndLocalLogin()
    {
        await using var h = await TestHost.StartAsync(11302, seed: false);
        Assert.Equal(HttpStatusCode.Conflict, (await h.Http.PostAsJsonAsync("/api/first-run", new { password = "another-password" })).StatusCode);
        Assert.Equal("admin", (await h.GetJsonAsync("/api/me")).GetProperty("role").GetString());

        var vera = await h.UserAsync("vera", "viewer");
        Assert.Contains((await h.GetJsonAsync("/api/users")).EnumerateArray(), u => u.GetProperty("name").GetString() == "vera");
        // The same name with outer spaces saves that user again, not a second one.
        TestHost.Ok(await h.Http.PostAsJsonAsync("/api/users", new { name = " vera ", password = "user-password-1", role = "viewer" }));
        Assert.Single((await h.GetJsonAsync("/api/users")).EnumerateArray(), u => u.GetProperty("name").GetString() == "vera");
        TestHost.Ok(await vera.PostAsJsonAsync("/api/account/password", new { current = "user-password-1", @new = "user-password-2" }));
        TestHost.Ok(await vera.PostAsJsonAsync("/api/account/language", new { language = "de" }));
        var me = await vera.GetFromJsonAsync<JsonElement>("/api/me");
        Assert.Equal("de", me.GetProperty("language").GetString());
        TestHost.Ok(await vera.PostAsync("/api/logout", null));
        Assert.Equal(HttpStatusCode.Unauthorized, (await vera.GetAsync("/api/me")).StatusCode);

        TestHost.Ok(await h.Http.DeleteAsync("/api/users/vera"));
        Assert.Equal(HttpStatusCode.Unauthorized,
            (await vera.PostAsJsonAsync("/api/login", new { user = "vera", password = "user-password-2" })).StatusCode);

        using var local = TestHost.Client(h.Port);
        var res = await local.GetAsync("/local-login?view=users&token=" + h.Runtime.LocalLoginToken);
        Assert.Equal(HttpStatusCode.Redirect, res.StatusCode);
        Assert.Equal("/?view=users", res.Headers.Location?.OriginalString);
        Assert.Equal("admin", (await local.GetFromJsonAsync<JsonElement>("/api/me")).GetProperty("role").GetString());
    }

    [Fact]
    public async Task Archive_FiltersSortsPagesAndDeletes()
    {
        await using var h = await TestHost.StartAsync(11303);
        Assert.Equal(8, (await h.StudyUidsAsync()).Count);
        Assert.Single(await h.StudyUidsAsync("patientName=jans*"));
        Assert.Equal(3, (await h.StudyUidsAsync("modality=CT")).Count);
        Assert.Equal(3, (await h.StudyUidsAsync("dateFrom=20240301&dateTo=20240531")).Count);
        Assert.Equal(8, (await h.StudyUidsAsync("burned=no&sourceAe=DEMO-MODALITY")).Count);
        Assert.Empty(await h.StudyUidsAsync("burned=yes"));
        Assert.Equal([TestHost.Study1, Study2], await h.StudyUidsAsync($"studyUids={TestHost.Study1},{Study2}&sort=studyDate&dir=asc"));
        var page = await h.GetJsonAsync("/api/studies?sort=patientId&dir=asc&skip=6&take=3");
        Assert.Equal(8, page.GetProperty("total").GetInt32());
        Assert.Equal(["NL-008", "RU-001"], page.GetProperty("items").EnumerateArray().Select(x => x.GetProperty("patientId").GetString()));
        Assert.Equal(HttpStatusCode.BadRequest, (await h.Http.GetAsync("/api/studies?dateFrom=2024-01-01")).StatusCode);

        var profiles = new ProfileStore(h.Runtime.Paths.ProfilesFolder);
        var profile = profiles.Load(ProfileStore.DefaultName);
        profile.Color = "#336699";
        profiles.Save(profile);
        var patients = await h.GetJsonAsync("/api/patients");
        Assert.Equal(8, patients.GetArrayLength());
        Assert.All(patients.EnumerateArray(), p => Assert.Equal("#336699", p.GetProperty("color").GetString()));
        var studies = await h.GetJsonAsync("/api/patients/studies?id=RU-001");
        Assert.Equal(6, studies[0].GetProperty("images").GetInt32());

        Assert.Empty(await h.StudyUidsAsync("queries=pending"));
        TestHost.Ok(await h.Http.PostAsJsonAsync("/api/burn", new { studyUids = new[] { TestHost.Study1 } }));
        Assert.Equal([TestHost.Study1], await h.StudyUidsAsync("queries=pending"));
        Assert.Equal(HttpStatusCode.Conflict, (await h.Http.DeleteAsync("/api/studies/" + TestHost.Study1)).StatusCode);
        TestHost.Ok(await h.Http.DeleteAsync("/api/studies/" + Study2));
        Assert.Equal(7, (await h.StudyUidsAsync()).Count);
    }

    [Fact]
    public async Task Detail_SeriesImagesPixelsThumbnails()
    {
        await using var h = await TestHost.StartAsync(11304);
        var series = await h.GetJsonAsync($"/api/studies/{TestHost.Study1}/series");
        var seriesUid = series[0].GetProperty("seriesUid").GetString();
        var images = await h.GetJsonAsync($"/api/series/{seriesUid}/images");
        Assert.Equal(6, images.GetArrayLength());
        var sop = images[0].GetProperty("sopUid").GetString();
        Assert.Equal("image", images[0].GetProperty("classify").GetString());

        var pixels = TestHost.Ok(await h.Http.GetAsync($"/api/images/{sop}/pixels"));
        Assert.Equal("256", pixels.Headers.GetValues("X-Rows").Single());
        var bits = int.Parse(pixels.Headers.GetValues("X-Bits").Single());
        Assert.Equal(256 * 256 * (bits / 8), (await pixels.Content.ReadAsByteArrayAsync()).Length);
        var thumb = await (TestHost.Ok(await h.Http.GetAsync($"/api/images/{sop}/thumb"))).Content.ReadAsByteArrayAsync();
        Assert.Equal(new byte[] { 0x89, 0x50, 0x4E, 0x47 }, thumb[..4]);
        Assert.Equal(HttpStatusCode.UnsupportedMediaType, (await h.Http.GetAsync($"/api/images/{sop}/document")).StatusCode);

        var ini = IniFile.Load(h.Runtime.Paths.SettingsFile);
        ini.Set("Main", "HideImages", "1");
        ini.Save(h.Runtime.Paths.SettingsFile);
        Assert.Equal(HttpStatusCode.Forbidden, (await h.Http.GetAsync($"/api/images/{sop}/thumb")).StatusCode);
        Assert.True((await h.GetJsonAsync("/api/me")).GetProperty("hideImages").GetBoolean());
    }

    [Fact]
    public async Task Burn_EstimatePrepareJobsRetryRemoveExport()
    {
        await using var h = await TestHost.StartAsync(11305);
        var body = new { studyUids = new[] { TestHost.Study1 }, copies = 1, mode = "separate" };
        TestHost.Ok(await h.Http.PostAsJsonAsync("/api/burn/estimate", body));

        var start = await TestHost.Ok(await h.Http.PostAsJsonAsync("/api/burn/start", body)).Content.ReadFromJsonAsync<JsonElement>();
        var id = start.GetProperty("id").GetString();
        JsonElement p;
        do p = await h.GetJsonAsync("/api/burn/progress/" + id);
        while (p.GetProperty("state").GetString() == "running" && await Task.Delay(100).ContinueWith(_ => true));
        Assert.Equal("done", p.GetProperty("state").GetString());
        TestHost.Ok(await h.Http.PostAsync("/api/burn/cancel/" + id, null));
        Assert.Equal(HttpStatusCode.NotFound, (await h.Http.PostAsync("/api/burn/cancel/nothing", null)).StatusCode);

        var burned = await TestHost.Ok(await h.Http.PostAsJsonAsync("/api/burn", new { studyUids = new[] { Study2 } })).Content.ReadFromJsonAsync<JsonElement>();
        var session = burned[0].GetProperty("sessionId").GetString()!;
        var jobs = await h.GetJsonAsync("/api/jobs");
        Assert.Equal(2, jobs.GetArrayLength());
        Assert.Equal(HttpStatusCode.Conflict, (await h.Http.PostAsync($"/api/jobs/{session}/retry", null)).StatusCode);
        TestHost.Ok(await h.Http.DeleteAsync($"/api/jobs/{session}?force=true"));
        Assert.Equal(HttpStatusCode.NotFound, (await h.Http.DeleteAsync("/api/jobs/nothing")).StatusCode);

        var folder = Path.Combine(h.Root, "export");
        var export = await TestHost.Ok(await h.Http.PostAsJsonAsync("/api/export",
            new { studyUids = new[] { Study8 }, mode = "combine", folder, anonymize = true })).Content.ReadFromJsonAsync<JsonElement>();
        Assert.Equal(2, export[0].GetProperty("imageCount").GetInt32());
        var exported = Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories)
            .Select(f => { try { return DicomFile.Open(f); } catch (DicomFileException) { return null; } })
            .Where(f => f?.Dataset.Contains(DicomTag.PixelData) == true).ToList();
        Assert.Equal(2, exported.Count);
        Assert.All(exported, f => Assert.NotEqual("Jansen^Anneke", f!.Dataset.GetSingleValueOrDefault(DicomTag.PatientName, "")));
    }

    [Fact]
    public async Task Remote_EchoFindRetrieveByMoveAndGet()
    {
        await using var h = await TestHost.StartAsync(11306);
        var archive = Path.Combine(h.Root, "qr");
        Directory.CreateDirectory(Path.Combine(archive, "db"));
        File.WriteAllText(Path.Combine(archive, "dcmqrscp.cfg"), $"""
            NetworkTCPPort = 11390
            MaxPDUSize = 16384
            MaxAssociations = 16
            HostTable BEGIN
            burner = (DCMBURNER, 127.0.0.1, 11356)
            HostTable END
            AETable BEGIN
            ARCHIVE {Path.Combine(archive, "db")} RW (200, 1024mb) ANY
            AETable END
            """);
        using var qr = Process.Start(new ProcessStartInfo("dcmqrscp", $"-c {Path.Combine(archive, "dcmqrscp.cfg")}") { RedirectStandardOutput = true, RedirectStandardError = true })!;
        try
        {
            await WaitForPortAsync(11390);
            var files = Directory.EnumerateFiles(h.Runtime.Paths.ImagesFolder, "*", SearchOption.AllDirectories).ToList();
            using (var store = Process.Start(new ProcessStartInfo("storescu", $"-aec ARCHIVE 127.0.0.1 11390 " + string.Join(" ", files.Select(f => $"\"{f}\""))))!)
                await store.WaitForExitAsync();
            TestHost.Ok(await h.Http.DeleteAsync("/api/studies/" + TestHost.Study1));
            TestHost.Ok(await h.Http.DeleteAsync("/api/studies/" + Study2));

            TestHost.Ok(await h.Http.PostAsJsonAsync("/api/nodes", new { name = "qr", aeTitle = "ARCHIVE", host = "127.0.0.1", port = 11390 }));
            Assert.Single((await h.GetJsonAsync("/api/nodes")).EnumerateArray());
            var echo = await TestHost.Ok(await h.Http.PostAsync("/api/nodes/qr/echo", null)).Content.ReadFromJsonAsync<JsonElement>();
            Assert.True(echo.GetProperty("ok").GetBoolean());
            var found = await TestHost.Ok(await h.Http.PostAsJsonAsync("/api/remote/find", new { node = "qr", criteria = new { } })).Content.ReadFromJsonAsync<JsonElement>();
            Assert.Equal(8, found.GetProperty("studies").GetArrayLength());

            Assert.Equal(HttpStatusCode.BadRequest, (await h.Http.PostAsJsonAsync("/api/remote/retrieve", new { node = "nobody", studies = new[] { new { studyUid = TestHost.Study1 } } })).StatusCode);
            TestHost.Ok(await h.Http.PostAsJsonAsync("/api/remote/retrieve", new { node = "qr", studies = new[] { new { studyUid = TestHost.Study1, expected = 6 } } }));
            TestHost.Ok(await h.Http.PostAsJsonAsync("/api/remote/retrieve", new { node = "qr", method = "get", studies = new[] { new { studyUid = Study2, expected = 4 } } }));
            var deadline = DateTime.UtcNow.AddSeconds(60);
            JsonElement list;
            do list = await h.GetJsonAsync("/api/retrievals");
            while (list.EnumerateArray().Any(j => j.GetProperty("state").GetString() is "Pending" or "Running")
                   && DateTime.UtcNow < deadline && await Task.Delay(200).ContinueWith(_ => true));
            Assert.All(list.EnumerateArray(), j => Assert.Equal("Done", j.GetProperty("state").GetString()));
            Assert.Equal(["get", "move"], list.EnumerateArray().Select(j => j.GetProperty("method").GetString()).Order());
            Assert.Equal(8, (await h.StudyUidsAsync()).Count);

            TestHost.Ok(await h.Http.DeleteAsync("/api/nodes/qr"));
            Assert.Equal(0, (await h.GetJsonAsync("/api/nodes")).GetArrayLength());
        }
        finally { qr.Kill(); }
    }

    [Fact]
    public async Task Import_AndTheSmallRoutes()
    {
        await using var h = await TestHost.StartAsync(11307);
        var source = Path.Combine(h.Root, "import");
        Directory.CreateDirectory(source);
        foreach (var f in Directory.EnumerateFiles(h.Runtime.Paths.StudyFolder(Study8), "*", SearchOption.AllDirectories))
            File.Copy(f, Path.Combine(source, Path.GetFileName(f)));
        TestHost.Ok(await h.Http.DeleteAsync("/api/studies/" + Study8));

        TestHost.Ok(await h.Http.PostAsJsonAsync("/api/import", new { path = source }));
        var deadline = DateTime.UtcNow.AddSeconds(30);
        JsonElement job;
        do job = (await h.GetJsonAsync("/api/imports"))[0];
        while (job.GetProperty("state").GetString() == "Running" && DateTime.UtcNow < deadline && await Task.Delay(100).ContinueWith(_ => true));
        Assert.Equal("Completed", job.GetProperty("state").GetString());
        Assert.Equal(2, job.GetProperty("imported").GetInt32());
        Assert.Equal([Study8], await h.StudyUidsAsync("patientId=NL-008"));

        Assert.Equal(8, (await h.GetJsonAsync("/api/status")).GetProperty("studies").GetInt32());
        Assert.True((await h.GetJsonAsync("/api/activity")).GetProperty("received").GetInt32() > 0);
        Assert.NotEmpty((await h.GetJsonAsync("/api/stamp")).GetProperty("stamp").GetString()!);
        Assert.True((await h.GetJsonAsync("/api/languages")).GetArrayLength() > 1);
        Assert.True((await h.GetJsonAsync("/api/lang/ar")).GetProperty("rtl").GetBoolean());
        Assert.Equal("DCMburner", (await h.GetJsonAsync("/api/health")).GetProperty("app").GetString());
        Assert.NotEmpty(await TestHost.Ok(await h.Http.GetAsync("/ca.cer")).Content.ReadAsByteArrayAsync());
    }

    [Fact]
    public async Task JobLoop_AutoBurnReceiverAndWebRestart()
    {
        await using var h = await TestHost.StartAsync(11308, admin: false);
        var rt = h.Runtime;
        var profiles = new ProfileStore(rt.Paths.ProfilesFolder);
        var profile = profiles.Load(ProfileStore.DefaultName);
        profile.AutoBurn = true;
        profiles.Save(profile);
        var ini = IniFile.Load(rt.Paths.SettingsFile);
        ini.Set("Main", "AutoBurnWaitSeconds", "1");
        ini.Save(rt.Paths.SettingsFile);
        rt.SetAutoMode(true);
        Assert.True(AppSettings.Load(rt.Paths.SettingsFile).AutoBurn);
        // The service reads the switch at most every two seconds.
        while (!rt.AutoBurn.Enabled) await Task.Delay(100);

        var files = Directory.EnumerateFiles(rt.Paths.StudyFolder(Study8), "*", SearchOption.AllDirectories)
            .Select(f => DicomFile.Open(f)).ToList();
        rt.Cleaner.RemoveStudies([Study8]);
        foreach (var f in files) await rt.Ingest.IngestAsync(f, "MODALITY");
        var deadline = DateTime.UtcNow.AddSeconds(60);
        while (rt.OpenJobs().Count == 0 && DateTime.UtcNow < deadline) await Task.Delay(200);
        Assert.Single(rt.OpenJobs());
        Assert.Equal(1, rt.Status().OpenJobs);

        var scp = ScpSettings.Load(rt.ScpFile);
        scp.Port = 11359;
        scp.Save(rt.ScpFile);
        await rt.ApplyScpSettingsAsync();
        Assert.Equal(11359, rt.Status().ReceiverPort);
        Assert.True(rt.Status().ReceiverListening);

        Assert.Null(await rt.RestartWebAsync("https://127.0.0.1:11320"));
        using (var moved = TestHost.Client(11320)) TestHost.Ok(await moved.GetAsync("/api/health"));
        var busy = new TcpListener(System.Net.IPAddress.Loopback, 11321);
        busy.Start();
        try { Assert.NotNull(await rt.RestartWebAsync("https://127.0.0.1:11321")); }
        finally { busy.Stop(); }
        using (var back = TestHost.Client(11320)) TestHost.Ok(await back.GetAsync("/api/health"));
        // A host name is an address too: localhost listens on the loopback.
        Assert.Null(await rt.RestartWebAsync("https://localhost:11322"));
        using (var named = TestHost.Client(11322)) TestHost.Ok(await named.GetAsync("/api/health"));
        Assert.False(rt.WebStopped.IsCompleted);

        Assert.Equal(1, rt.DeleteWaitingJobs());
        Assert.Empty(rt.OpenJobs());
        Assert.Equal(0, rt.RunClosingCleanup());
    }

    private static async Task WaitForPortAsync(int port)
    {
        var deadline = DateTime.UtcNow.AddSeconds(20);
        while (true)
        {
            try { using var c = new TcpClient(); await c.ConnectAsync("127.0.0.1", port); return; }
            catch (SocketException) when (DateTime.UtcNow < deadline) { await Task.Delay(100); }
        }
    }
}
