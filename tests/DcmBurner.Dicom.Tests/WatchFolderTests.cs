using DcmBurner.Dicom.Import;

namespace DcmBurner.Dicom.Tests;

public sealed class WatchFolderTests : IDisposable
{
    private readonly Files _f = new();

    [Fact]
    public async Task SettledFilesAreImportedAndRemovedRejectsGoToFailed()
    {
        var watch = _f.In("watch");
        _f.Ct(Path.Combine(watch, "sub", "1.dcm"), "1.2.4.1", "1.2.4.1.1.1", "DELTA");
        File.WriteAllText(Path.Combine(watch, "note.txt"), "not an image");
        // The clock runs a minute ahead, so every file has settled.
        await using var service = new WatchFolderService(_f.Importer, [watch], clock: () => DateTime.UtcNow.AddMinutes(1));

        var report = await service.ScanOnceAsync();

        Assert.Equal((1, 1), (report.Imported, report.NotDicom));
        Assert.NotNull(_f.Store.FindImageFile("1.2.4.1.1.1"));
        Assert.False(Directory.Exists(Path.Combine(watch, "sub")));
        Assert.Equal(["note.txt", "note.txt.error.txt"],
            Directory.GetFiles(Path.Combine(watch, WatchFolderService.FailedFolderName)).Select(Path.GetFileName).Order());
        Assert.Empty(Directory.GetFiles(watch));
    }

    [Fact]
    public async Task AFileStillBeingWrittenIsLeftForALaterScan()
    {
        var watch = _f.In("watch");
        var file = _f.Ct(Path.Combine(watch, "1.dcm"), "1.2.4.2", "1.2.4.2.1.1", "EPSILON");
        await using var service = new WatchFolderService(_f.Importer, [watch], settleTime: TimeSpan.FromHours(1));

        var report = await service.ScanOnceAsync();

        Assert.Equal(0, report.Scanned);
        Assert.True(File.Exists(file));
    }

    public void Dispose() => _f.Dispose();
}
