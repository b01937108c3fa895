namespace DcmBurner.Dicom.Tests;

public sealed class ScpSettingsTests : IDisposable
{
    private readonly Files _f = new();

    [Fact]
    public void SavedSettingsLoadBackAndBadValuesAreNamed()
    {
        var file = _f.In("settings", "scp.json");
        new ScpSettings { RequireCalledAe = true, AllowedCallingAe = ["CT1"], Free = { ["free_2"] = "0010,0010" } }.Save(file);

        var s = ScpSettings.Load(file);

        Assert.Empty(s.Validate());
        var o = s.ToOptions();
        Assert.Equal(("DCMBURNER", 4006, true, "CT1"), (o.AeTitle, o.Port, o.RequireCalledAe, Assert.Single(o.AllowedCallingAe)));
        Assert.Equal(["Manufacturer", "0010,0010", "SeriesDescription", "BodyPartExamined", "SourceAeTitle"], s.FreeFieldMap());

        s.AeTitle = "MUCH_TOO_LONG_AE_TITLE";
        s.Port = 0;
        s.Free["free_3"] = "NoSuchAttribute";
        Assert.Equal(["AeTitle", "Port", "free_3"], s.Validate().Select(p => p.Field));
    }

    public void Dispose() => _f.Dispose();
}
