using System.Text;
using DcmBurner.Core.Config;
using DcmBurner.Core.Media;
using DcmBurner.Core.Publishing;

namespace DcmBurner.Core.Tests;

public class SettingsTests
{
    [Fact]
    public void SettingsSavedByTheDialogAreReadBackByTheProgram()
    {
        using var t = new TempDir();
        var file = t.Paths.SettingsFile;
        Directory.CreateDirectory(t.Paths.SettingsFolder);
        File.WriteAllText(file, "; by hand\r\n[main]\r\nbrandofburner = primera_bravo\r\nCustomKey = keep me\r\n[Other]\r\nX=1\r\n");

        // As the settings dialog does: load the model, change it, apply it onto the file as it is now.
        var model = SettingsModel.Load(IniFile.Load(file));
        Assert.Equal(PublisherKind.Primera, model.Publisher);
        foreach (var p in typeof(SettingsModel).GetProperties().Where(p => p.CanWrite))
        {
            if (p.PropertyType == typeof(bool)) p.SetValue(model, !(bool)p.GetValue(model)!);
            else if (p.PropertyType == typeof(int)) p.SetValue(model, (int)p.GetValue(model)! + 1);
        }
        model.Publisher = PublisherKind.Rimage;
        model.DiscType = MediaType.DVD;
        model.SpanMaxMedia = MediaType.BD;
        model.JobFolder = @"C:\Jobs\";
        model.PublisherName = "Producer 6000";
        model.VolumeLabel = "STUDIES";
        model.EncryptPassword = "s3cret";
        model.PanelColorPatient = "#112233";
        model.DeleteAfterBurnTime = "01:00:00";
        var ini = IniFile.Load(file);
        model.ApplyTo(ini);
        ini.Save(file);

        var again = SettingsModel.Load(IniFile.Load(file));
        foreach (var p in typeof(SettingsModel).GetProperties().Where(p => p.CanWrite))
            Assert.True(Equals(p.GetValue(model), p.GetValue(again)), $"{p.Name}: {p.GetValue(model)} became {p.GetValue(again)}");

        var app = AppSettings.Load(file);
        Assert.Equal(PublisherKind.Rimage, app.Publisher);
        Assert.Equal(MediaType.DVD, app.PublisherMedia);
        Assert.Equal(MediaType.BD, app.SpanMaxMedia);
        Assert.Equal(model.Verify, app.Verify);
        Assert.Equal(2, app.Copies);
        Assert.Equal(TimeSpan.FromHours(1), app.DeleteAfterBurnTime);
        Assert.Equal(651L << 20, app.Capacities.Cd);
        Assert.Equal("keep me", IniFile.Load(file).Get("Main", "CustomKey"));
        Assert.Equal("1", IniFile.Load(file).Get("other", "x"));
        Assert.False(File.Exists(file + ".tmp"));
    }

    [Fact]
    public void SettingsFilesWrittenInOlderEncodingsAreRead()
    {
        using var t = new TempDir();
        var file = Path.Combine(t.Path, "settings.ini");
        // Windows-1252, as typed by hand in an old editor: ü is the single byte 0xFC.
        File.WriteAllBytes(file, [.. Encoding.ASCII.GetBytes("[Main]\r\nMedia_Label_name=M"), 0xFC, .. Encoding.ASCII.GetBytes("ller\r\n")]);
        Assert.Equal("Müller", AppSettings.Load(file).VolumeLabelName);
        File.WriteAllText(file, "[Main]\r\n// note\r\nMedia_Label_name = Ärzte\t\r\n", Encoding.Unicode);
        Assert.Equal("Ärzte", AppSettings.Load(file).VolumeLabelName);
    }

    [Fact]
    public void ValidateNamesTheFieldsThatAreWrong()
    {
        var model = new SettingsModel
        {
            Publisher = PublisherKind.Primera,
            JobFolder = "jobs",
            DiscType = MediaType.BD,
            SpanMaxMedia = MediaType.CD,
            UseEncryption = true,
            UseMasterPassword = true,
            DeleteAfterBurnTime = "00:00:00",
        };
        var fields = model.Validate().Select(p => p.Field).ToHashSet();
        Assert.Equal(new HashSet<string> { "JobFolder", "DiscType", "SpanMaxMedia", "EncryptPassword", "DeleteAfterBurnTime" }, fields);

        var fine = new SettingsModel { Publisher = PublisherKind.Primera, JobFolder = Path.GetTempPath(), DiscType = MediaType.DVD };
        Assert.Empty(fine.Validate());
    }

    [Fact]
    public void ProfilesAnswerTheAeTitlesMappedToThem()
    {
        using var t = new TempDir();
        var root = t.Paths.ProfilesFolder;
        var store = new ProfileStore(root);
        store.SaveAll([
            new ProfileModel { Name = "Default", PrintSeparator = ";" },
            new ProfileModel { Name = "Cardio", AeTitle = "ECHO1", AddDicomDir = false, LabelSinglePatient = "cardio.lbl", Color = "#ff0000" },
        ]);
        Assert.Equal(["Cardio", "Default"], store.Names());
        Assert.Equal("ECHO1", store.Load("Cardio").AeTitle);

        // The burn takes the profile of the sending AE title; unknown senders get Default.
        var cardio = ProfileSettings.Load(root, "echo1");
        Assert.Equal("Cardio", cardio.Name);
        Assert.False(cardio.AddDicomDir);
        Assert.Equal("cardio.lbl", cardio.LabelSinglePatient);
        Assert.True(Directory.Exists(cardio.ExtraFilesFolder));
        var other = ProfileSettings.Load(root, "CT7");
        Assert.Equal("Default", other.Name);
        Assert.Equal(";", other.PrintSeparator);
        Assert.Equal("#ff0000", store.ColorOfAe()("ECHO1"));

        store.Delete("Cardio");
        Assert.Equal("Default", ProfileSettings.Load(root, "ECHO1").Name);
        Assert.Equal(["Default"], store.Names());
        Assert.Throws<InvalidOperationException>(() => store.Delete("Default"));
    }

    [Fact]
    public void ProfileNamesAndAeTitlesAreChecked()
    {
        Assert.NotNull(ProfileStore.ValidateName("Cardio."));
        Assert.NotNull(ProfileStore.ValidateName(" Cardio"));
        Assert.NotNull(ProfileStore.ValidateName("a/b"));
        Assert.Null(ProfileStore.ValidateName("Cardio 2"));
        Assert.Throws<ArgumentException>(() => new ProfileStore(Path.GetTempPath()).Save(new ProfileModel { Name = ".." }));

        var problems = ProfileStore.ValidateAeTitles([
            new ProfileModel { Name = "Default" },
            new ProfileModel { Name = "A", AeTitle = "" },
            new ProfileModel { Name = "B", AeTitle = "WAY_TOO_LONG_AE_TITLE" },
            new ProfileModel { Name = "C", AeTitle = "dcmburner" },
            new ProfileModel { Name = "D", AeTitle = "CT1" },
            new ProfileModel { Name = "E", AeTitle = "ct1 " },
        ], "DCMBURNER");
        Assert.Equal(["A:", "B:", "C:", "E:"], problems.Select(p => p.Message[..2]).ToArray());
    }
}
