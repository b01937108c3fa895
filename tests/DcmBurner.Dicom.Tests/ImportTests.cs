using DcmBurner.Dicom.Imaging;
using DcmBurner.Dicom.Import;

namespace DcmBurner.Dicom.Tests;

public sealed class ImportTests : IDisposable
{
    private readonly Files _f = new();

    /// <summary>Two studies in nested folders, a DICOMDIR, a text file, a broken file and one
    /// without a series UID.</summary>
    private string MakeFolder()
    {
        var dir = _f.In("in");
        _f.Ct(_f.In("in", "a", "1.dcm"), "1.2.3.1", "1.2.3.1.1.1", "ALPHA");
        _f.Ct(_f.In("in", "a", "deeper", "2.dcm"), "1.2.3.1", "1.2.3.1.1.2", "ALPHA");
        _f.Ct(_f.In("in", "b", "IMG1"), "1.2.3.2", "1.2.3.2.1.1", "BETA");
        _f.Make(_f.In("in", "DICOMDIR"), [
            "(0002,0002) UI 1.2.840.10008.1.3.10", "(0002,0003) UI 1.2.3.9", "(0002,0010) UI =LittleEndianExplicit",
            "(0004,1130) CS [DISC1]", "(0004,1220) SQ", "(fffe,e0dd) -"]);
        File.WriteAllText(_f.In("in", "readme.txt"), "not an image");
        var whole = File.ReadAllBytes(_f.In("in", "a", "1.dcm"));
        File.WriteAllBytes(_f.In("in", "b", "broken.dcm"), whole[..300]);
        _f.Ct(_f.In("in", "b", "noseries.dcm"), "1.2.3.3", "1.2.3.3.1.1", "GAMMA", withSeries: false);
        return dir;
    }

    [Fact]
    public async Task ImportsAFolderAndCountsEachKind()
    {
        var dir = MakeFolder();
        Assert.False(_f.Ingest.IsReceiving());
        var report = await _f.Importer.ImportAsync(dir);

        Assert.Equal((7, 3, 0, 2, 1), (report.Scanned, report.Imported, report.Duplicates, report.NotDicom, report.DicomDirs));
        Assert.Equal(3, _f.Ingest.Received);
        var failure = Assert.Single(report.Failures);
        Assert.Equal(_f.In("in", "b", "noseries.dcm"), failure.File);
        Assert.Contains("series", failure.Reason);
        Assert.Equal(["ALPHA", "BETA"], _f.Store.GetPatients().Select(p => p.PatientId).Order());

        // Free fields by the default settings: manufacturer first, the source AE last.
        var study = Assert.Single(_f.Store.GetStudyDetails(["1.2.3.1"]));
        Assert.Equal(("Maker", "IMPORT"), (study.Free1, study.Free5));
        var image = _f.Store.GetImages("1.2.3.1.1").Single(i => i.SopUid == "1.2.3.1.1.2");
        Assert.Equal((256, 256, 1), (image.Rows, image.Columns, image.Frames));
        // Read without its pixels by the importer, stored with them.
        Assert.Equal(Files.CtPixels(), FrameReader.Read(Path.Combine(_f.Paths.ImagesFolder, image.RelativeFile)).Data);
        Assert.True(File.Exists(_f.In("in", "a", "deeper", "2.dcm")));
    }

    [Fact]
    public async Task ReimportCountsDuplicatesAndDeleteRemovesOnlyWhatIsStored()
    {
        var dir = MakeFolder();
        await _f.Importer.ImportAsync(dir);
        var report = await _f.Importer.ImportAsync(dir, new ImportOptions { DeleteImported = true });

        Assert.Equal((0, 3, 1), (report.Imported, report.Duplicates, report.Failed));
        var left = Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories).Select(p => Path.GetRelativePath(dir, p)).Order();
        Assert.Equal([Path.Combine("b", "broken.dcm"), Path.Combine("b", "noseries.dcm"), "readme.txt"], left);
    }

    public void Dispose() => _f.Dispose();
}
