/*
 * Fills a data folder with demonstration content: a placeholder viewer folder, a label file and a
 * default profile pointing at them, a settings file when none exists, and eight synthetic studies.
 * SeedAsync builds each slice as a DICOM dataset with patient, study and series attributes. It
 * then has AddImage add the image attributes and pixel data. Each finished file goes to the ingest
 * service one at a time, and each ingest is awaited before the next slice is built.
 */
using DcmBurner.Core.Storage;
using DcmBurner.Dicom;
using FellowOakDicom;
using FellowOakDicom.Imaging;

namespace DcmBurner.Host;

/// <summary>Demo data: eight people of different nationalities, DICOM files on the hard disk and a few settings.</summary>
internal static class DemoData
{
    public static async Task SeedAsync(AppPaths paths, ImageIngest ingest)
    {
        var jobFolder = Path.Combine(paths.Root, "jobs") + Path.DirectorySeparatorChar;
        var viewerFolder = Path.Combine(paths.Root, "demo-viewer");
        Directory.CreateDirectory(viewerFolder);
        // The viewer executable and the label are placeholder text files, giving the profile
        // entries written below files that exist.
        File.WriteAllText(Path.Combine(viewerFolder, "start.exe"), "demo");
        var label = Path.Combine(paths.ProfilesFolder, "label.tdd");
        File.WriteAllText(label, "demo label");
        Directory.CreateDirectory(Path.Combine(paths.ProfilesFolder, "Default"));
        // The profile is rewritten on every call. The single-patient and multi-patient labels both
        // point at the same file, and the viewer entry points at the folder created above.
        File.WriteAllText(Path.Combine(paths.ProfilesFolder, "Default", "profile.ini"),
            $"[Profile]\r\nLiteViewerFolder={viewerFolder}\r\nCDLabelSinglePatient={label}\r\nCDLabelMultiPatient={label}\r\n");

        // Unlike the profile, an existing settings file is left untouched, so seeding again keeps
        // any settings already changed.
        if (!File.Exists(paths.SettingsFile))
            File.WriteAllText(paths.SettingsFile,
                "[Main]\r\nJobFolder=" + jobFolder +
                "\r\nBrandOfBurner=EPSON_PP100\r\nDisc_Type=CD\r\nFormat=JOLIET\r\nOutput_Stacker=4\r\nMedia_Label_name=DCMBURNER" +
                "\r\nCD_Disc_Size=2\r\nDVD_Disc_Size=6\r\n");

        // Eight people of different nationalities and different encodings (tag 0008,0005),
        // studies of various content and different modality.
        var people = new (string Charset, string Pid, string Name, string Desc, string Modality, string Date, int Slices)[]
        {
            ("ISO_IR 192", "RU-001", "Иванов^Пётр^Сергеевич", "Грудная клетка", "CT", "20240105", 6),
            ("ISO_IR 192", "GR-002", "Παπαδόπουλος^Γιώργος", "Θώρακας", "MR", "20240210", 4),
            ("ISO_IR 192", "HE-003", "כהן^דוד", "בדיקת חזה", "CT", "20240315", 5),
            ("ISO_IR 192", "CN-004", "王^小明", "胸部 检查", "US", "20240420", 3),
            ("ISO_IR 192", "JP-005", "Yamada^Tarou=山田^太郎=やまだ^たろう", "胸部CT", "CT", "20240525", 8),
            ("ISO_IR 192", "KR-006", "김^민수", "흉부 검사", "CR", "20240601", 2),
            ("ISO_IR 192", "AR-007", "المصري^أحمد", "الصدر", "DX", "20240702", 2),
            ("ISO_IR 100", "NL-008", "Jansen^Anneke", "Thorax overzicht", "CR", "20240810", 2),
        };

        // study counts from 1 to 8 and drives every per-study value: the UIDs, the accession
        // number (study 3 gives ACC0003) and the sex (odd gives M, even gives F).
        var study = 0;
        foreach (var p in people)
        {
            study++;
            // Each person becomes one study with one series of Slices images. For study 2, slice
            // 3, the study UID ends in 7777.2, the series UID in 7777.2.1 and the instance UID in
            // 7777.2.1.3.
            for (var i = 1; i <= p.Slices; i++)
            {
                // Explicit VR little endian matches the low-byte-first order in which AddImage
                // writes 16-bit pixel values.
                var ds = new DicomDataset(DicomTransferSyntax.ExplicitVRLittleEndian);
                ds.Add(DicomTag.SpecificCharacterSet, p.Charset);
                // MR, US, CR and DX (for presentation) image storage; CT for the rest.
                ds.Add(DicomTag.SOPClassUID, p.Modality switch
                {
                    "MR" => DicomUID.Parse("1.2.840.10008.5.1.4.1.1.4"),
                    "US" => DicomUID.Parse("1.2.840.10008.5.1.4.1.1.6.1"),
                    "CR" => DicomUID.Parse("1.2.840.10008.5.1.4.1.1.1"),
                    "DX" => DicomUID.Parse("1.2.840.10008.5.1.4.1.1.1.1"),
                    _ => DicomUID.CTImageStorage,
                });
                ds.Add(DicomTag.SOPInstanceUID, $"1.2.826.0.1.3680043.9.7777.{study}.1.{i}");
                ds.Add(DicomTag.StudyInstanceUID, $"1.2.826.0.1.3680043.9.7777.{study}");
                ds.Add(DicomTag.SeriesInstanceUID, $"1.2.826.0.1.3680043.9.7777.{study}.1");
                ds.Add(DicomTag.PatientID, p.Pid);
                ds.Add(DicomTag.PatientName, p.Name);
                ds.Add(DicomTag.PatientBirthDate, "19600115");
                ds.Add(DicomTag.PatientSex, study % 2 == 0 ? "F" : "M");
                ds.Add(DicomTag.StudyDate, p.Date);
                ds.Add(DicomTag.StudyTime, "101500");
                ds.Add(DicomTag.StudyDescription, p.Desc);
                ds.Add(DicomTag.AccessionNumber, $"ACC{study:0000}");
                ds.Add(DicomTag.Modality, p.Modality);
                ds.Add(DicomTag.SeriesNumber, "1");
                ds.Add(DicomTag.InstanceNumber, i.ToString());
                ds.Add(DicomTag.Manufacturer, "Demo Medical");
                AddImage(ds, p.Modality, i, p.Slices);
                // Each slice is awaited before the next, so slices reach the ingest service in
                // instance order.
                await ingest.IngestAsync(new DicomFile(ds), "DEMO-MODALITY");
            }
        }

        Console.WriteLine($"Demo data: {people.Length} studies added.");
    }

    /// <summary>A synthetic 256x256 image: an elliptical body slice with two ventricles and a bright lesion, greyscale for CT, MR and X-ray, RGB for ultrasound.</summary>
    private static void AddImage(DicomDataset ds, string modality, int slice, int slices)
    {
        // Three pixel layouts follow. Ultrasound is 8-bit RGB with interleaved samples (planar
        // configuration 0). CR and DX store 12 bits in 16 as MONOCHROME1, and CT and MR do the
        // same as MONOCHROME2.
        var ultrasound = modality == "US";
        var xray = modality is "CR" or "DX";
        ds.AddOrUpdate(DicomTag.Rows, (ushort)256);
        ds.AddOrUpdate(DicomTag.Columns, (ushort)256);
        ds.AddOrUpdate(DicomTag.SamplesPerPixel, (ushort)(ultrasound ? 3 : 1));
        ds.AddOrUpdate(DicomTag.PhotometricInterpretation, ultrasound ? "RGB" : xray ? "MONOCHROME1" : "MONOCHROME2");
        ds.AddOrUpdate(DicomTag.BitsAllocated, (ushort)(ultrasound ? 8 : 16));
        ds.AddOrUpdate(DicomTag.BitsStored, (ushort)(ultrasound ? 8 : 12));
        ds.AddOrUpdate(DicomTag.HighBit, (ushort)(ultrasound ? 7 : 11));
        ds.AddOrUpdate(DicomTag.PixelRepresentation, (ushort)0);
        if (ultrasound)
        {
            ds.AddOrUpdate(DicomTag.PlanarConfiguration, (ushort)0);
        }
        else if (modality is "CT" or "MR")
        {
            // Stored CT and MR values are HU + 1024, so an intercept of -1024 maps them back; air
            // at -1000 is stored as 24.
            ds.AddOrUpdate(DicomTag.RescaleIntercept, "-1024");
            ds.AddOrUpdate(DicomTag.RescaleSlope, "1");
            if (modality == "CT")
            {
                // Two window presets as paired multi-values: centre 40 with width 400, and centre
                // -600 with width 1500.
                ds.AddOrUpdate(DicomTag.WindowCenter, "40", "-600");
                ds.AddOrUpdate(DicomTag.WindowWidth, "400", "1500");
            }
        }
        ds.AddOrUpdate(DicomTag.PixelSpacing, "0.8", "0.8");

        // Created after the attributes above, so the pixel data element takes its frame layout
        // from them.
        var pixelData = DicomPixelData.Create(ds, true);
        // The seed depends on the slice number and the modality, so the noise pattern changes from
        // slice to slice.
        var rnd = new Random(slice * 31 + modality.GetHashCode() % 97);
        // t runs from 0 on the first slice to 1 on the last; with 6 slices, slice 3 gives 0.4. A
        // single-slice study uses the middle value 0.5.
        var t = slices <= 1 ? 0.5 : (double)(slice - 1) / (slices - 1);
        // One 256x256 frame, with two bytes per greyscale pixel or three per RGB pixel.
        var buf = new byte[256 * 256 * (ultrasound ? 3 : 2)];
        for (var y = 0; y < 256; y++)
            for (var x = 0; x < 256; x++)
            {
                // dx and dy map the pixel grid onto -1..1, with the centre falling between pixels
                // 127 and 128.
                var dx = (x - 127.5) / 127.5;
                var dy = (y - 127.5) / 127.5;
                var hu = -1000.0;
                // The body is an ellipse with semi-axes of about 0.85 and 0.71 (the square roots
                // of 0.72 and 0.50); everything outside stays at air, -1000.
                var inside = dx * dx / 0.72 + dy * dy / 0.50 < 1;
                if (inside) hu = 40;
                // two ventricles and surrounding brain tissue
                var leftVentricle = Math.Pow((dx + 0.38) / (0.27 + 0.10 * Math.Sin(t * 3)), 2) + Math.Pow(dy / 0.32, 2);
                var rightVentricle = Math.Pow((dx - 0.38) / (0.27 + 0.10 * Math.Sin(t * 3)), 2) + Math.Pow(dy / 0.32, 2);
                // Each feature replaces only tissue (hu > -500), so nothing is drawn outside the
                // body. Ventricle pixels at -820 fail that test, so later features cannot
                // overwrite them. Ventricle width grows from 0.27 at t=0 to about 0.37 near
                // t=0.52.
                if (hu > -500 && (leftVentricle < 1 || rightVentricle < 1)) hu = -820;
                // bright lesion
                if (hu > -500 && Math.Pow(dx, 2) / 0.012 + Math.Pow(dy - 0.30 - 0.05 * t, 2) / 0.020 < 1) hu = 700;
                // A small patch of 120 whose squared radius grows from 0.012 on the first slice to
                // 0.022 on the last.
                if (hu > -500 && Math.Pow(dx - 0.05, 2) + Math.Pow(dy + 0.05, 2) < 0.012 + 0.010 * t) hu = 120;
                // Noise ranges from -12 to 12 inclusive, because the upper bound of Next is
                // exclusive.
                hu += rnd.Next(-12, 13);
                if (ultrasound)
                {
                    var k = (y * 256 + x) * 3;
                    // Maps -1000..800 onto 0..255, so soft tissue at 40 gives 147.
                    var v = (int)Math.Clamp((hu + 1000) / 1800 * 255, 0, 255);
                    // red channel with a horizontal wave, green plain, blue inverted
                    buf[k] = (byte)Math.Clamp(v + 40 * Math.Sin(x / 20.0), 0, 255);
                    buf[k + 1] = (byte)v;
                    buf[k + 2] = (byte)Math.Clamp(255 - v, 0, 255);
                }
                else
                {
                    // CT and MR store HU + 1024 to match the rescale intercept. X-ray maps
                    // -1000..800 onto 0..4095, so tissue at 40 gives 2366. Clamping keeps every
                    // value within the 12 stored bits.
                    var v = (int)Math.Clamp(modality is "CT" or "MR" ? (hu + 1024) : (hu + 1000) / 1800 * 4095, 0, 4095);
                    var k = (y * 256 + x) * 2;
                    // The low byte is written first, then the high byte, as little endian
                    // requires.
                    buf[k] = (byte)v;
                    buf[k + 1] = (byte)(v >> 8);
                }
            }
        pixelData.AddFrame(new FellowOakDicom.IO.Buffer.MemoryByteBuffer(buf));
    }
}
