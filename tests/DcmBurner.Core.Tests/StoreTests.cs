using DcmBurner.Core.Storage;
using DcmBurner.Data;
using Microsoft.Data.Sqlite;

namespace DcmBurner.Core.Tests;

public class StoreTests
{
    static InstanceRecord Image(string study, string sop, string patientId, string name,
        string modality = "CT", string date = "20240105", string series = "") => new()
    {
        StudyUid = study, SeriesUid = series.Length > 0 ? series : study + ".1", SopUid = sop,
        PatientId = patientId, PatientName = name, PatientBirthDate = name.Length > 0 ? "19600101" : "",
        Modality = modality, StudyDate = date, StudyDescription = "Chest",
        RelativeFile = Path.Combine(study, sop + ".dcm"), FileSize = 1000,
    };

    static string[] Uids(StudySearchResult r) => r.Items.Select(i => i.StudyUid).Order().ToArray();

    [Fact]
    public void StoredImagesAreFoundByWildcardSearch()
    {
        using var t = new TempDir();
        var store = DcmStore.Open(t.Paths);
        Assert.True(store.Upsert(Image("1.1", "1.1.1.1", "P1", "IVANOV^PETR")));
        // A later image without patient values does not blank the ones already there.
        Assert.True(store.Upsert(Image("1.1", "1.1.1.2", "P1", "")));
        Assert.False(store.Upsert(Image("1.1", "1.1.1.2", "P1", "")));
        store.Upsert(Image("2.1", "2.1.1.1", "P2", "PETROV^IVAN", "MR", "20240210"));

        Assert.Equal(["1.1"], Uids(store.SearchStudies(new() { PatientName = "IVAN*" })));
        Assert.Equal(["1.1", "2.1"], Uids(store.SearchStudies(new() { PatientName = "ivan" })));
        Assert.Equal(["2.1"], Uids(store.SearchStudies(new() { PatientName = "petrov ivan" })));
        Assert.Equal(["1.1", "2.1"], Uids(store.SearchStudies(new() { PatientId = "P?" })));
        Assert.Empty(store.SearchStudies(new() { PatientId = "P" + "?" + "?" }).Items);
        Assert.Equal(["2.1"], Uids(store.SearchStudies(new() { Modality = "M*" })));
        Assert.Equal(["2.1"], Uids(store.SearchStudies(new() { DateFrom = "20240201" })));

        var page = store.SearchStudies(new() { Sort = "patientName", Descending = false, Take = 1 });
        Assert.Equal(2, page.Total);
        var first = Assert.Single(page.Items);
        Assert.Equal("IVANOV^PETR", first.PatientName);
        Assert.Equal("19600101", first.PatientBirthDate);
        Assert.Equal(2, first.ImageCount);
        Assert.Equal(2000, first.TotalBytes);
        Assert.Equal("PETROV^IVAN", store.SearchStudies(new() { Sort = "patientName", Descending = false, Skip = 1 }).Items[0].PatientName);
    }

    [Fact]
    public void BurnSessionsMarkStudiesBurnedUntilNewImagesArrive()
    {
        using var t = new TempDir();
        var store = DcmStore.Open(t.Paths);
        store.Upsert(Image("1.1", "1.1.1.1", "P1", "IVANOV^PETR"));
        store.Upsert(Image("2.1", "2.1.1.1", "P2", "PETROV^IVAN"));

        store.CreateBurnSession(new BurnSessionRow { SessionId = "S1", Media = "CD", ImageCount = 1 }, [("1.1", "P1"), ("1.1", "P1")]);
        Assert.Equal("Wait", Assert.Single(store.GetSessions(true)).Status);
        Assert.Equal(["1.1"], store.GetStudiesInOpenSessions());
        Assert.Equal(["1.1"], Uids(store.SearchStudies(new() { Queries = [new Query(QueryMode.Pending)] })));

        store.SetSessionStatus("S1", "Done", "burned", finished: true);
        store.MarkSessionStudiesBurned("S1");
        Assert.Empty(store.GetSessions(true));
        Assert.True(Assert.Single(store.GetSessions()).Finished);
        Assert.Equal(["1.1"], Uids(store.SearchStudies(new() { Burned = true })));

        // A new image of a burned study makes it unburned again.
        store.Upsert(Image("1.1", "1.1.1.9", "P1", "IVANOV^PETR"));
        Assert.Empty(store.SearchStudies(new() { Burned = true }).Items);

        // The session keeps what it burned after the study is gone.
        Assert.Equal(2, store.DeleteStudy("1.1").Count);
        Assert.Equal(["P2"], store.GetPatients().Select(p => p.PatientId));
        Assert.Equal("IVANOV^PETR", Assert.Single(store.GetReportRows("S1")).PatientName);
        Assert.Equal(1, store.DeleteFinishedSessionsWithoutStudies());
        Assert.Empty(store.GetSessions());
    }

    [Fact]
    public void DailyBackupIsTakenOnceADayAndKeepsTheNewestSeven()
    {
        using var t = new TempDir();
        var store = DcmStore.Open(t.Paths);
        var db = t.Paths.DatabaseFile;
        var folder = DatabaseGuard.BackupFolder(db);
        Assert.Single(Directory.GetFiles(folder));
        Assert.False(store.DailyBackup());

        for (int day = 1; day <= 9; day++)
            Assert.True(DatabaseGuard.BackupDaily(db, DateTime.Now.AddDays(day)));
        var kept = Directory.GetFiles(folder).Select(f => Path.GetFileName(f)).Order().ToArray();
        Assert.Equal(Enumerable.Range(3, 7).Select(d => DateTime.Now.AddDays(d).ToString("yyyyMMdd") + "_dcmburner.db"), kept);
        Assert.True(DatabaseGuard.IsHealthy(Path.Combine(folder, kept[^1]), true));
    }

    [Fact]
    public void DamagedDatabaseIsPutBackFromTheNewestGoodBackup()
    {
        using var t = new TempDir();
        t.Paths.EnsureCreated();
        var db = t.Paths.DatabaseFile;
        var folder = DatabaseGuard.BackupFolder(db);
        new DcmStore(db).Upsert(Image("1.1", "1.1.1.1", "P1", "IVANOV^PETR"));
        Assert.True(DatabaseGuard.BackupDaily(db, DateTime.Now.AddDays(-2)));
        File.WriteAllText(Path.Combine(folder, DateTime.Now.AddDays(-1).ToString("yyyyMMdd") + "_dcmburner.db"), "burnt sector");
        SqliteConnection.ClearAllPools();
        File.WriteAllText(db, "this is no longer a database");

        var store = DcmStore.Open(t.Paths);
        Assert.Equal(GuardOutcome.Restored, store.Recovery!.Outcome);
        Assert.Contains(DateTime.Now.AddDays(-2).ToString("dd/MM/yyyy"), store.Recovery.Message);
        Assert.Equal(["1.1"], store.SearchStudies(new()).Items.Select(i => i.StudyUid));
        var damaged = Assert.Single(Directory.GetFiles(Path.GetDirectoryName(db)!, "dcmburner.db.corrupt-*"));
        Assert.Equal("this is no longer a database", File.ReadAllText(damaged));
    }

    [Fact]
    public void DamagedDatabaseWithoutGoodBackupStartsEmptyAndIsNotBackedUp()
    {
        using var t = new TempDir();
        t.Paths.EnsureCreated();
        var db = t.Paths.DatabaseFile;
        File.WriteAllText(db, "this is no longer a database");
        Assert.False(DatabaseGuard.BackupDaily(db, DateTime.Now));
        Assert.False(Directory.Exists(DatabaseGuard.BackupFolder(db)));

        var store = DcmStore.Open(t.Paths);
        Assert.Equal(GuardOutcome.StartedEmpty, store.Recovery!.Outcome);
        Assert.Empty(store.SearchStudies(new()).Items);
        Assert.True(store.Upsert(Image("1.1", "1.1.1.1", "P1", "IVANOV^PETR")));
    }

    [Fact]
    public void ADatabaseOfANewerProgramIsRefused()
    {
        using var t = new TempDir();
        var db = Path.Combine(t.Path, "db", "dcmburner.db");
        new DcmStore(db);
        using (var c = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = db, Pooling = false }.ToString()))
        {
            c.Open();
            using var cmd = c.CreateCommand();
            cmd.CommandText = "PRAGMA user_version = 3;";
            cmd.ExecuteNonQuery();
        }
        Assert.Throws<InvalidOperationException>(() => new DcmStore(db));
    }
}
