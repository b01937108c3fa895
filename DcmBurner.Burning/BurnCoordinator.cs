using System.Text;
using System.Text.Json;
using DcmBurner.Core.Burning;
using DcmBurner.Core.Config;
using DcmBurner.Core.Localization;
using DcmBurner.Core.Media;
using DcmBurner.Core.Publishing;
using DcmBurner.Core.Span;
using DcmBurner.Core.Storage;
using DcmBurner.Data;

namespace DcmBurner.Burning;

/// <summary>
/// Everything that happens before a disc reaches a publisher, and while one does.
///
/// Preparation builds each disc's staging folder, writes the order file the publisher picks up into the
/// job folder, and records the job in the database. The rows are written first and the order last,
/// because from the moment the order is there the publisher may take it.
///
/// Encryption happens after the data folder has been staged and before the order is written.
/// </summary>
public sealed partial class BurnCoordinator
{
    private const long MiB = 1048576;

    private readonly AppPaths _paths;
    private readonly DcmStore _store;
    private readonly AppSettings _settings;
    private readonly ProfileSettings _profile;
    private readonly IJobWriter _writer;
    private readonly DiscBuilder _builder;
    private readonly Func<DateTime> _clock;

    private readonly object _idLock = new();
    private DateTime _lastId = DateTime.MinValue;

    /// <summary>
    /// What remains on a disc once it is full. The estimate and the fit must agree, or the estimate would
    /// promise a disc that the fit then refuses.
    /// </summary>
    public const long ReserveBytes = MiB;

    /// <summary>
    /// What a DICOMDIR costs, roughly: kilobytes for the study and series records, and 400 bytes per
    /// image. Generous, because understating it would let a disc be filled to the rim and the record write
    /// then fail.
    /// </summary>
    public const long DicomDirBytesPerImage = 400;
    public const long DicomDirBaseBytes = 16 * 1024;

    /// <summary>The file in a job's staging folder that says a cancel was requested for it.</summary>
    public const string CancelRequestedMarker = "cancel-requested.txt";

    /// <summary>The file in a job's staging folder that says the job was removed from the list while the publisher had it.</summary>
    public const string RemovedFromListMarker = "removed-from-list.txt";

    public BurnCoordinator(AppPaths paths, DcmStore store, AppSettings settings, ProfileSettings profile,
                           PublisherKind publisher, Func<DateTime>? clock = null,
                           string applicationName = "DCMburner", DemoMode? demo = null)
    {
        _paths = paths;
        _store = store;
        _settings = settings;
        _profile = profile;
        _writer = JobWriters.For(publisher);
        _builder = new DiscBuilder(paths);
        _clock = clock ?? (() => DateTime.Now);
        ApplicationName = applicationName;
        Demo = demo;
    }

    /// <summary>The program's name, which goes on burned discs and printed labels.</summary>
    public string ApplicationName { get; }

    /// <summary>An unlicensed trial, or null on a licensed copy.</summary>
    public DemoMode? Demo { get; }

    /// <summary>The publisher this coordinator writes for.</summary>
    public IJobWriter Writer => _writer;

    /// <summary>
    /// How the selection is actually cut into discs. <see cref="SpanPlanner"/> decides the filling; this
    /// decides what is planned together: the whole selection as one, or with
    /// <see cref="PatientMode.SeparatePerPatient"/> each patient on discs of their own.
    /// </summary>
    public IReadOnlyList<(IReadOnlyList<BurnImageRow> Images, SpanPlan Plan)> Plan(BurnRequest request)
    {
        var images = _store.GetBurnImages(request.StudyUids);
        if (images.Count == 0)
            throw new BurnPlanException("The selection contains no images.");

        var options = SpanOptionsFor();

        // The groups to cut, in the order the selection arrived, which is what the list shows.
        List<IReadOnlyList<BurnImageRow>> groups = request.Mode != PatientMode.SeparatePerPatient
            ? new List<IReadOnlyList<BurnImageRow>> { images }
            : images.GroupBy(i => i.PatientId).Select(g => (IReadOnlyList<BurnImageRow>)g.ToList()).ToList();

        var result = new List<(IReadOnlyList<BurnImageRow>, SpanPlan)>();
        foreach (IReadOnlyList<BurnImageRow> group in groups)
        {
            SpanPlan span = SpanPlanner.Plan(group.Select(i => new SpanItem(i.SopUid, i.FileSize)), options);
            if (!span.IsValid)
                throw new BurnPlanException("The selection cannot be burned: " + string.Join(" ", span.Warnings));
            RefuseSpanWhenOff(span);
            result.Add((group, span));
        }
        return result;
    }

    /// <summary>
    /// What the tool that unpacks encrypted discs occupies once staged, which is counted against every disc
    /// the job splits into. Zero when encryption is off, since the folder is not copied then.
    /// </summary>
    private long EncryptToolBytes =>
        _settings.UseEncryption ? DiscBuilder.DirectorySize(_paths.EncryptToolFolder) : 0;

    /// <summary>The span options the profile and the local settings imply for one job.</summary>
    public SpanOptions SpanOptionsFor()
    {
        // Everything on a disc that is not an image is counted once per disc, because every disc
        // of a split job carries the viewer, the extra files, the unpack tool, the base DICOMDIR
        // records and the reserve.
        long nonImage = DiscBuilder.DirectorySize(_profile.ViewerFolder)
                        + DiscBuilder.DirectorySize(_profile.ExtraFilesFolder)
                        + ReserveBytes
                        + EncryptToolBytes
                        + (_profile.AddDicomDir ? DicomDirBaseBytes : 0);

        // The DICOMDIR is generated, so it is estimated per image rather than measured, and it is taken
        // out of the disc's capacity rather than left to surprise the fit afterwards.
        return _settings.SpanOptions(_writer, perDiscOverheadBytes: nonImage, fileOverheadFactor: 0,
                                     perFileOverheadBytes: _profile.AddDicomDir ? DicomDirBytesPerImage : 0);
    }

    /// <summary>What a selection would occupy, without preparing or writing anything.</summary>
    /// <remarks>
    /// Takes the same request the burn does, so that the estimate and the burning cannot disagree about
    /// what the selection is: one patient or one per patient.
    /// </remarks>
    public SizeEstimate Estimate(BurnRequest request)
    {
        var images = _store.GetBurnImages(request.StudyUids);
        if (images.Count == 0)
            throw new BurnPlanException("The selection contains no images.");

        var options = SpanOptionsFor();
        long imageBytes = images.Sum(i => i.FileSize);
        long viewerBytes = DiscBuilder.DirectorySize(_profile.ViewerFolder);
        // The extra files and the staged unpack tool, in bytes.
        long extraFilesBytes = DiscBuilder.DirectorySize(_profile.ExtraFilesFolder) + EncryptToolBytes;
        // Example: 2000 images with a DICOMDIR come to 16384 + 400 × 2000 = 816384 bytes.
        long dicomDirBytes = _profile.AddDicomDir ? DicomDirBaseBytes + DicomDirBytesPerImage * images.Count : 0;

        // Each file is rounded up to a whole sector, so the total can exceed the bytes on disk.
        long sector = Math.Max(1, options.SectorSize);
        // For each file, the bytes short of the next sector boundary; the outer modulo makes an
        // exact multiple cost zero. With 2048-byte sectors, a 5000-byte file adds 1144 and a
        // 4096-byte file adds 0.
        long roundUp = images.Sum(i => (sector - i.FileSize % sector) % sector);

        // The same parts SpanOptionsFor counts as non-image bytes, plus the per-image DICOMDIR
        // cost and the sector round-up, so this total and the planner start from the same figures.
        long total = imageBytes + viewerBytes + extraFilesBytes + dicomDirBytes + ReserveBytes + roundUp;

        var warnings = new List<string>();
        var fits = new List<MediumFit>();
        foreach (MediaType media in Enum.GetValues<MediaType>())
        {
            long capacity = options.Capacities.For(media);
            if (!_writer.SupportedMedia.Contains(media))
            {
                fits.Add(new MediumFit(media, capacity, Supported: false, FitsOnOne: false, DiscsNeeded: 0));
                continue;
            }

            // What the fit says for this medium alone, because "it does not fit" and "some of it does not
            // fit" are not the same thing and the second is worth telling the user about.
            SpanPlan single = SpanPlanner.Plan(
                images.Select(i => new SpanItem(i.SopUid, i.FileSize)), options.ForSingleMedium(media));
            fits.Add(new MediumFit(media, capacity,
                                   Supported: true,
                                   FitsOnOne: single.IsValid && single.Discs.Count == 1,
                                   DiscsNeeded: single.IsValid ? single.Discs.Count : 0));
        }

        var discs = new List<DiscSummary>();
        // The warnings are filled while this loop runs, because PlanForEstimate yields lazily;
        // they are complete only once the loop has finished.
        foreach (var (group, span) in PlanForEstimate(request, images, options, warnings))
            foreach (DiscPlan disc in span.Discs)
                discs.Add(new DiscSummary(disc.Label, disc.Media, disc.Items.Count, disc.UsedBytes, disc.CapacityBytes));

        return new SizeEstimate(
            images.Select(i => i.PatientId).Distinct().Count(),
            images.Select(i => i.StudyUid).Distinct().Count(),
            images.Count, imageBytes, viewerBytes, extraFilesBytes, dicomDirBytes, ReserveBytes, roundUp, total,
            fits, discs, warnings);
    }

    /// <summary>
    /// What a request would cut into, written down before anything is cut.
    /// </summary>
    /// <remarks>
    /// Unlike <see cref="Plan"/>, this takes the rows it has already read and does not refuse an invalid
    /// plan; the warnings it collects belong to the groups it is returning.
    /// </remarks>
    private IEnumerable<(IReadOnlyList<BurnImageRow> Images, SpanPlan Plan)> PlanForEstimate(
        BurnRequest request, List<BurnImageRow> images, SpanOptions options, List<string> warnings)
    {
        // The same two groupings Plan makes.
        List<IReadOnlyList<BurnImageRow>> groups = request.Mode != PatientMode.SeparatePerPatient
            ? new List<IReadOnlyList<BurnImageRow>> { images }
            : images.GroupBy(i => i.PatientId).Select(g => (IReadOnlyList<BurnImageRow>)g.ToList()).ToList();

        foreach (IReadOnlyList<BurnImageRow> group in groups)
        {
            SpanPlan span = SpanPlanner.Plan(group.Select(i => new SpanItem(i.SopUid, i.FileSize)), options);
            warnings.AddRange(span.Warnings);
            RefuseSpanWhenOff(span);
            yield return (group, span);
        }
    }

    /// <summary>With "Spread over several discs" off, a group that needs more than one disc is not burned.</summary>
    private void RefuseSpanWhenOff(SpanPlan span)
    {
        if (!_settings.SpanMedia && span.Discs.Count > 1)
            throw new BurnPlanException(Translator.T("The selection needs {0} discs, and spreading over several discs is off in the settings.", span.Discs.Count));
    }

    /// <summary>
    /// Builds the staging folders and the order files for every disc the selection plans to, and records
    /// each one in the database.
    /// </summary>
    /// <remarks>
    /// One call prepares the whole job: the rows are cut into planned discs first (<see cref="Plan"/>),
    /// and each planned disc is then staged, labelled and queued under its own order file and job name.
    /// </remarks>
    public IReadOnlyList<PreparedDisc> Prepare(BurnRequest request, IProgress<(int Done, int Total)>? progress = null,
                                               CancellationToken ct = default) =>
        PrepareCore(request, progress, null, ct);

    /// <inheritdoc cref="Prepare(BurnRequest, IProgress{ValueTuple{int, int}}, CancellationToken)"/>
    /// <param name="detail">Says which disc is being prepared as well as how many images of it are staged.</param>
    public IReadOnlyList<PreparedDisc> Prepare(
        BurnRequest request, IProgress<PrepareProgress> detail, CancellationToken ct = default) =>
        PrepareCore(request, null, detail, ct);

    private IReadOnlyList<PreparedDisc> PrepareCore(BurnRequest request,
        IProgress<(int Done, int Total)>? progress, IProgress<PrepareProgress>? detail,
        CancellationToken ct)
    {
        if (_settings.JobFolder.Length == 0)
            throw new BurnPlanException("No job folder is configured.");

        // A demonstration stops once its time is over.
        var demo = Demo;
        if (demo != null && DateTime.UtcNow >= demo.ExpiresUtc)
            throw new BurnPlanException("The demonstration time is over. Insert the licensed USB key, or restart the program for another hour of demonstration.");

        PublisherKind kind = _writer.Kind;

        IReadOnlyList<(IReadOnlyList<BurnImageRow> Images, SpanPlan Plan)> planned = Plan(request);
        CheckFreeSpace(planned);

        var prepared = new List<PreparedDisc>();
        int discCount = planned.Sum(p => p.Plan.Discs.Count);
        int discNumber = 0;

        foreach ((IReadOnlyList<BurnImageRow> images, SpanPlan span) in planned)
        {
            // Rows by the id the planner knows them by, so a disc's items find their rows without a lookup
            // per item.
            var byKey = images.ToDictionary(i => i.SopUid);

            foreach (DiscPlan disc in span.Discs)
            {
                // Span slices are already byte-ordered, but the staging builder re-sorts its own way
                // (patient, study, date, series, image), so the rows go in unsorted.
                var discImages = disc.Items.Select(i => byKey[i.Id]).ToList();
                // Ids come from a lock that always moves forward, so every disc of one selection
                // gets its own order file and staging folder even when the clock has not ticked
                // between them.
                string sessionId = NextSessionId();
                discNumber++;

                IProgress<(int Done, int Total)>? stageProgress = progress;
                if (detail != null)
                {
                    // The number and label are copied into locals so that each progress callback
                    // reports the disc it was created for.
                    int number = discNumber;
                    string discLabel = disc.Label;
                    detail.Report(new PrepareProgress(number, discCount, discLabel, 0, discImages.Count));
                    stageProgress = new Inline<(int Done, int Total)>(p =>
                    {
                        // When both kinds of progress are given, the plain one still receives the
                        // raw image counts.
                        progress?.Report(p);
                        detail.Report(new PrepareProgress(number, discCount, discLabel, p.Done, p.Total));
                    });
                }

                try
                {
                    // Checked before each disc, so a cancel between discs stops the job before the
                    // next disc is staged.
                    ct.ThrowIfCancellationRequested();
                    prepared.Add(PrepareDisc(sessionId, disc, discImages, request, stageProgress, ct));
                    Log?.Invoke($"[jobs] {sessionId}: created for {kind}, {disc.Media}, {request.Copies} cop(ies), {discImages.Count} images");
                }
                // A cancelled disc is not a failure of it, and not one to log as one; what was prepared
                // is taken back.
                catch (OperationCanceledException)
                {
                    // Only the disc that was being prepared when the cancel came is taken back
                    // here, under its session id.
                    TakeBack(prepared, sessionId);
                    throw;
                }
                catch (Exception ex)
                {
                    // The failed disc's row is marked as an error.
                    try
                    {
                        _store.SetSessionStatus(sessionId, "Error", ex.Message, finished: false);
                    }
                    catch
                    {
                        // The database may be what failed; the original error is the one worth showing.
                    }

                    Log?.Invoke($"[jobs] {sessionId}: could not be prepared: {ex.GetType().Name}");

                    // The discs of this selection that were prepared already must not go ahead on their
                    // own: a selection is all of its discs or none of them.
                    int takenBack = TakeBack(prepared, null);
                    string message = Translator.T("Disc {0} could not be prepared: {1}", disc.Label, ex.Message);
                    if (takenBack > 0)
                        message += " " + Translator.T("The {0} disc(s) that were already prepared for this selection were taken back.", takenBack);
                    // The inner exception is kept so the original cause stays available to whoever
                    // catches this.
                    throw new BurnPlanException(message, null, ex);
                }
            }
        }

        return prepared;
    }

    /// <summary>
    /// The free space on the drive of a folder, or null when it cannot be told.
    /// </summary>
    /// <remarks>
    /// What preparation builds takes disc space (<see cref="DiscBuilder"/>) and encrypting copies it again,
    /// so a half-full staging drive is rejected before preparing, with the numbers. The probe is a seam:
    /// the tests assert the decision, and the drive's reported figures are the platform's own.
    /// </remarks>
    public Func<string, long?> FreeSpaceProbe { get; set; } = folder =>
    {
        try
        {
            return new DriveInfo(Path.GetPathRoot(Path.GetFullPath(folder))!)
                   .AvailableFreeSpace;
        }
        catch (Exception ex) when (ex is IOException or ArgumentException
                                          or UnauthorizedAccessException or NotSupportedException)
        {
            return null;
        }
    };

    private void CheckFreeSpace(
        IReadOnlyList<(IReadOnlyList<BurnImageRow> Images, SpanPlan Plan)> plans)
    {
        // What the staging area needs: every disc of the selection, one more copy of the largest while it
        // is being encrypted, and a margin.
        var discs = plans.SelectMany(p => p.Plan.Discs).ToList();
        if (discs.Count == 0)
            return;

        long need = discs.Sum(d => d.UsedBytes);
        if (_settings.UseEncryption)
            need += discs.Max(d => d.UsedBytes);
        // The margin is 2% of the need, but never less than 100 MiB. A 10 GiB need gets about 205
        // MiB; a 2 GiB need gets the 100 MiB floor.
        need += Math.Max(100 * MiB, need / 50);

        // The free space is measured on the job folder's drive, because the staging folders are
        // built there.
        long? free = FreeSpaceProbe(_settings.JobFolder);
        // A null result, meaning the free space cannot be told, lets preparation go ahead
        // unchecked.
        if (free is long available && available < need)
        {
            throw new BurnPlanException(Translator.T(
                "Not enough free space for the discs: {0} is needed on the drive of the job folder, {1} is free. Free some space or burn fewer studies at once.",
                GigaBytes(need), GigaBytes(available)));
        }
    }

    /// <summary>Binary bytes, the convention the rest of the program's figures use.</summary>
    private static string GigaBytes(long bytes) =>
        (bytes / 1024.0 / MiB).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + " GB";

    private PreparedDisc PrepareDisc(string sessionId, DiscPlan disc, List<BurnImageRow> images,
                                     BurnRequest request, IProgress<(int Done, int Total)>? progress,
                                     CancellationToken ct)
    {
        string jobFolder = _settings.JobFolder;

        var studyUids = images.Select(i => i.StudyUid).Distinct().ToList();
        bool single = images.Select(i => i.PatientId).Distinct().Count() == 1;

        // One row per study, carrying the first image's patient id for that study.
        var now = _clock();
        // The row is created before anything is staged, so that a failure further on has a row to
        // mark as Error.
        _store.CreateBurnSession(
            new BurnSessionRow
            {
                SessionId = sessionId, Copies = request.Copies, Media = disc.Label,
                Status = "Creating Job File",
                ImageCount = images.Count, ByteSize = images.Sum(i => i.FileSize),
                SinglePatient = single,
            },
            studyUids.Select(u => (u, images.First(i => i.StudyUid == u).PatientId)));

        // Checked before staging, so that a job that cannot be encrypted is refused before any
        // images are copied.
        string? password = EncryptionPassword(single, studyUids);

        DiscBuildResult build = _builder.Build(sessionId, images, new DiscBuilderOptions
        {
            JobFolder = jobFolder,
            ViewerFolder = _profile.ViewerFolder,
            ViewerExe = _profile.ViewerExe,
            ViewerParameter = _profile.ViewerParameter,
            ExtraFilesFolder = _profile.ExtraFilesFolder,
            AddDicomDir = _profile.AddDicomDir,
            AddDcmExtension = _settings.AddDcmExtension,
            NoDicomOnMedia = _settings.NoDicomOnMedia,
            ReplacePatientName = Demo?.PatientName,
        }, progress, ct);

        if (password != null)
        {
            try
            {
                DiscEncryptor.Encrypt(build.DataFolder, password, _paths.EncryptToolFolder,
                                      _paths.TempFolder, _settings.DiscLanguage);
            }
            catch
            {
                // On a failed encryption the half-encrypted staging is removed before the error
                // goes on to the caller.
                DiscBuilder.TryDelete(build.SessionFolder);
                throw;
            }
        }

        // The plan's arithmetic is an estimate, so the staged size is checked against the disc's capacity
        // as well.
        long staged = DiscBuilder.DirectorySize(build.DataFolder);
        // The staged size is measured after encryption, because encrypting changes what actually
        // ends up on the disc.
        if (staged > disc.CapacityBytes)
        {
            DiscBuilder.TryDelete(build.SessionFolder);
            throw new InvalidOperationException(Translator.T(
                "The staged content ({0} MiB) exceeds the capacity of {1} ({2} MiB).",
                staged / MiB, disc.Media.DisplayName(), disc.CapacityBytes / MiB));
        }

        LabelFormat labelFormat = _settings.GetLabelFormat(_profile.PrintSeparator, _settings.SortDetailsAscending);
        var labelStudies = LabelStudy.Sorted(_store.GetStudyDetails(studyUids).Select(s => LabelStudy.From(s, labelFormat)), labelFormat).ToList();

        // The label's merge file the publisher reads; Rimage takes the label fields with the job instead.
        Encoding textEncoding = TextEncodings.For(_settings.Unicode);
        // Built for every publisher except Rimage. Its path is also what the job spec's MergeFile
        // names, so the two must stay the same.
        if (_writer.Kind != PublisherKind.Rimage)
        {
            string mergeContent = MergeFiles.Build(_writer.Kind, sessionId, disc.Label,
                                                   single, labelStudies, labelFormat, now);
            File.WriteAllText(Path.Combine(build.PrintFolder, MergeFiles.FileName(_writer.Kind)),
                              mergeContent, textEncoding);
        }

        // The profile's label template, chosen by how many patients the disc carries. Other publishers
        // find it in the print folder next to the merge file; Rimage installs it where it keeps templates.
        string templateSource = single ? _profile.LabelSinglePatient : _profile.LabelMultiPatient;
        string printedLabel = "";
        if (templateSource.Length > 0)
        {
            if (!File.Exists(templateSource))
                throw new FileNotFoundException("Label file not found: " + templateSource);

            if (_writer.Kind == PublisherKind.Rimage)
            {
                // For Rimage, the value kept is whatever the bridge returns after installing the
                // template, not the source path.
                printedLabel = RimageClient().InstallLabelTemplate(templateSource);
            }
            else
            {
                printedLabel = Path.Combine(build.PrintFolder, Path.GetFileName(templateSource));
                File.Copy(templateSource, printedLabel, overwrite: true);
            }
        }

        var spec = new JobSpec
        {
            JobId = sessionId,
            Copies = request.Copies,
            Media = disc.Media,
            DataFormat = _settings.DataFormat,
            VolumeLabel = VolumeLabel(),
            DataFolder = build.DataFolder,

            LabelFile = printedLabel,
            MergeFile = _writer.Kind == PublisherKind.Rimage ? "" : Path.Combine(build.PrintFolder, MergeFiles.FileName(_writer.Kind)),

            // The input bin is only chosen for PrimeraPro, and only when the publisher's standard settings
            // are not used.
            Verify = _settings.Verify,
            Publisher = _settings.PublisherName,
            OutputStacker = _settings.OutputStacker,
            BinId = _writer.Kind == PublisherKind.Primera && !_settings.UseStandardPublisherSettings
                ? (disc.Media == MediaType.CD ? _settings.PickCdFrom : _settings.PickDvdFrom) : null,
            BurnSpeed = disc.Media == MediaType.CD ? _settings.BurnSpeedCd : _settings.BurnSpeedDvd,
            LabelTemplate = printedLabel.Length > 0 && _writer.Kind == PublisherKind.Rimage ? printedLabel : "",
            LabelMode = single ? RimageLabelMode.SinglePatient : RimageLabelMode.MultiPatient,

            // The fields the profile's template references by name, for Rimage only.
            LabelFields = _writer.Kind == PublisherKind.Rimage && printedLabel.Length > 0
                ? RimageFields(sessionId, disc, single, studyUids, now)
                : [],

            // A job split over several discs says so, with its number in the set.
            SourceJobId = _writer.Kind == PublisherKind.Rimage && disc.Count > 1 ? sessionId : "",
            MediaNumber = _writer.Kind == PublisherKind.Rimage && disc.Count > 1 ? disc.Number : 0,
            MediaCount = _writer.Kind == PublisherKind.Rimage && disc.Count > 1 ? disc.Count : 0,
        };

        // The order is written last, because the moment it exists the publisher may take the job. It is
        // written under a temporary name and renamed, so the publisher never reads half an order.
        string orderPath;
        if (_writer.Kind == PublisherKind.Rimage)
        {
            orderPath = SubmitToRimage(spec, build.PrintFolder);
        }
        else
        {
            Directory.CreateDirectory(jobFolder);
            orderPath = Path.Combine(jobFolder, sessionId + _writer.OrderExtension);
            string tempOrder = orderPath + ".tmp";
            // The temporary file sits in the same folder as the order, so the move only renames it
            // and the full order appears at once.
            File.WriteAllText(tempOrder, _writer.Build(spec), textEncoding);
            File.Move(tempOrder, orderPath, overwrite: true);
        }

        // A disc is only Wait once the order is complete; until then it is still being created, which is
        // what a refresh that looks at this order for the first time must see.
        _store.SetSessionStatus(sessionId, "Wait");
        return new PreparedDisc(sessionId, disc, orderPath, build.DataFolder, single);
    }

    /// <summary>
    /// The password a disc is encrypted with, or null when encryption is off; checked before anything is
    /// staged.
    /// </summary>
    /// <remarks>
    /// A disc that could not be opened is refused here rather than burned; turning encryption off is the
    /// way out.
    /// </remarks>
    private string? EncryptionPassword(bool single, List<string> studyUids)
    {
        if (!_settings.UseEncryption)
            return null;

        // The birth date, from the study rows.
        string? birthDate = _store.GetStudyDetails(studyUids).Select(d => d.PatientBirthDate)
            .FirstOrDefault(b => !string.IsNullOrWhiteSpace(b));
        // A single patient can use the birth date as the password; several patients always need
        // the master password. Null means neither is available.
        string? password = DiscEncryptor.PasswordFor(single, birthDate,
                                                    _settings.UseMasterPassword, _settings.EncryptPassword);
        if (password == null)
            throw new EncryptionException(single && !_settings.UseMasterPassword
                ? "Encryption is on, but the patient has no birth date to use as password. Set a master password or turn encryption off."
                : "Encryption is on, but no master password is set.");

        string? problem = DiscEncryptor.CheckPassword(password);
        if (problem != null)
            throw new EncryptionException(problem);

        // A tool folder with no files in it counts as missing, because an encrypted disc could not
        // be unpacked without the tool.
        if (!Directory.Exists(_paths.EncryptToolFolder) || !Directory.EnumerateFiles(_paths.EncryptToolFolder).Any())
            throw new EncryptionException(Translator.T("Encryption is on, but the unpack tool is missing in {0}.", _paths.EncryptToolFolder));

        return password;
    }

    /// <summary>
    /// Builds the discs of a selection as files, into <paramref name="exportRoot"/>, without a publisher
    /// and without a database row.
    /// </summary>
    /// <remarks>
    /// Each folder holds what the disc would: the viewer, the extra files, the <c>DICOMDIR</c> and the
    /// <c>.DCM</c>-suffixed names, anonymized when asked. Encryption is the same the burn uses and is
    /// refused under the same conditions, and the staging is cleaned up on success and on failure alike.
    /// </remarks>
    public IReadOnlyList<ExportResult> Export(
        BurnRequest request, string exportRoot,
        IProgress<(int Done, int Total)>? progress = null, CancellationToken ct = default)
    {
        var demo = Demo;
        // Export applies the same demonstration cut-off as preparation.
        if (demo != null && DateTime.UtcNow >= demo.ExpiresUtc)
            throw new BurnPlanException("The demonstration time is over. Insert the licensed USB key, or restart the program for another hour of demonstration.");

        // An empty or relative folder is refused before anything is written.
        if (string.IsNullOrWhiteSpace(exportRoot) || !Path.IsPathFullyQualified(exportRoot))
            throw new BurnPlanException("Choose a folder to export to.");

        var images = _store.GetBurnImages(request.StudyUids);
        if (images.Count == 0)
            throw new BurnPlanException("The selection contains no images.");

        // An anonymous export has no birth date to use as password.
        if (request.Anonymize && _settings.UseEncryption && !_settings.UseMasterPassword)
            throw new BurnPlanException("Encryption is on with the birth date as password, which an anonymous export does not have. Set a master password or turn encryption off.");

        string exportRootFull = Path.GetFullPath(exportRoot);
        Directory.CreateDirectory(exportRootFull);

        // A folder that cannot be written is refused before any disc is built.
        string probe = Path.Combine(exportRootFull, ".dcmburner-" + Guid.NewGuid().ToString("N"));
        try
        {
            File.WriteAllText(probe, "x");
            File.Delete(probe);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            throw new BurnPlanException("The folder cannot be written: " + ex.Message, null, ex);
        }

        // The same two groupings Plan makes, so an export and a burn of the same request are the same discs.
        List<IReadOnlyList<BurnImageRow>> groups = request.Mode != PatientMode.SeparatePerPatient
            ? new List<IReadOnlyList<BurnImageRow>> { images }
            : images.GroupBy(i => i.PatientId).Select(g => (IReadOnlyList<BurnImageRow>)g.ToList()).ToList();

        // One folder for everything that is only there for the duration of the export; it is removed at
        // the end when it is empty.
        string stageRoot = Path.Combine(exportRootFull, ".dcmburner-export");

        var results = new List<ExportResult>();
        try
        {
            foreach (IReadOnlyList<BurnImageRow> group in groups)
            {
                ct.ThrowIfCancellationRequested();

                var studyUids = group.Select(i => i.StudyUid).Distinct().ToList();
                bool single = group.Select(i => i.PatientId).Distinct().Count() == 1;

                // Checked for every group before it is built, so a group that cannot be encrypted
                // fails before its staging is created.
                string? password = EncryptionPassword(single, studyUids);

                // The folder's name: fixed in a demonstration, numbered when anonymous, the patient's name
                // for one patient and a timestamp for several.
                string name;
                if (Demo != null)
                    name = "DEMO_VERSION";
                else if (request.Anonymize)
                    name = "Anonymous " + (results.Count + 1);
                else if (single)
                    name = _store.GetStudyDetails(studyUids)
                               .Select(d => d.PatientName)
                               .FirstOrDefault(n => !string.IsNullOrWhiteSpace(n))?.Replace('^', ' ').Trim()
                           ?? group[0].PatientId;
                else
                    name = "Patients " + _clock().ToString("yyyyMMdd-HHmmss");

                // An existing folder is never written into; the new one gets a number suffix
                // instead.
                string folder = UniqueFolder(exportRootFull, AppPaths.SafeName(name));
                string sessionId = NextSessionId();

                DiscBuildResult build = _builder.Build(sessionId, group, new DiscBuilderOptions
                {
                    JobFolder = "",
                    StageRoot = stageRoot,
                    ViewerFolder = _profile.ViewerFolder,
                    ViewerExe = _profile.ViewerExe,
                    ViewerParameter = _profile.ViewerParameter,
                    ExtraFilesFolder = _profile.ExtraFilesFolder,
                    AddDicomDir = _profile.AddDicomDir,
                    AddDcmExtension = _settings.AddDcmExtension,
                    NoDicomOnMedia = _settings.NoDicomOnMedia,
                    ReplacePatientName = Demo?.PatientName,
                    Anonymizer = request.Anonymize ? new DicomDeidentifier() : null,
                }, progress, ct);

                try
                {
                    if (password != null)
                        DiscEncryptor.Encrypt(build.DataFolder, password, _paths.EncryptToolFolder,
                                              _paths.TempFolder, _settings.DiscLanguage);

                    // This move needs the staging and the target on the same volume; keeping
                    // stageRoot under the export root makes sure they are.
                    Directory.Move(build.DataFolder, folder);
                }
                finally
                {
                    // Runs whether or not the move succeeded, so the staging is removed on success
                    // and on failure alike.
                    DiscBuilder.TryDelete(build.SessionFolder);
                }

                results.Add(new ExportResult(folder, build.ImageCount, build.Bytes, name));
            }
        }
        finally
        {
            try
            {
                // Only an empty staging root is removed; anything left in it is not deleted here.
                if (Directory.Exists(stageRoot) && !Directory.EnumerateFileSystemEntries(stageRoot).Any())
                    Directory.Delete(stageRoot);
            }
            catch (IOException)
            {
                // Something inside it is still held; the folder is left for the operator to clear.
            }
        }

        return results;
    }

    /// <summary>A name the folder does not have yet, by appending a number to it.</summary>
    private static string UniqueFolder(string root, string name)
    {
        string candidate = Path.Combine(root, name);
        // Numbering starts at 2, so the copies are "name", "name (2)", "name (3)", and so on.
        for (int n = 2; Directory.Exists(candidate); n++)
            candidate = Path.Combine(root, $"{name} ({n})");
        return candidate;
    }

    private string VolumeLabel() => _writer.Kind == PublisherKind.Epson
        ? _settings.VolumeLabelName
        : ApplicationName;

    private string NextSessionId()
    {
        lock (_idLock)
        {
            var now = _clock();
            // Keeps ids strictly increasing: a clock that has not moved on, or has gone back, is
            // pushed 1 ms past the last id, so two ids are never the same.
            if (now <= _lastId)
                now = _lastId.AddMilliseconds(1);
            _lastId = now;
            // Accurate to the millisecond and sortable as text, which is why the 1 ms step above
            // is enough to tell ids apart.
            return now.ToString("yyyyMMddHHmmssfff");
        }
    }

    // ----------------------------- Rimage bridge -----------------------------

    /// <summary>The copy of a Rimage request kept in the disc's print folder, which a retry submits again.</summary>
    private const string RimageRequestFile = "rimage-request.json";

    private RimageBridgeClient RimageClient() => new(_settings.RimageQueueRoot);

    /// <summary>The label fields Rimage's template is filled with, for one patient or several.</summary>
    private IReadOnlyList<KeyValuePair<string, string>> RimageFields(string sessionId, DiscPlan disc, bool single,
                                                                     List<string> studyUids, DateTime now)
    {
        var details = _store.GetStudyDetails(studyUids).ToList();
        return single
            ? RimageLabelFields.Single(details)
            : RimageLabelFields.Multi(sessionId, disc.Number, disc.Count, now, _settings.RimageInstitution, details);
    }

    /// <summary>Submits a job to Rimage's bridge queue, keeping a copy of the request in the print folder.</summary>
    private string SubmitToRimage(JobSpec spec, string printFolder)
    {
        var bridge = RimageClient();
        var request = new RimageJobRequest
        {
            JobId = spec.JobId,
            MediaFolder = spec.DataFolder,
            Media = spec.Media,
            Copies = spec.Copies,
            VolumeName = spec.VolumeLabel,
            LabelTemplate = spec.LabelTemplate,
            LabelMode = spec.LabelMode,
            LabelFields = spec.LabelFields,
            SourceJobId = spec.SourceJobId,
            MediaNumber = spec.MediaNumber,
            MediaCount = spec.MediaCount,
        };
        try
        {
            // Written without a byte-order mark, and this is the file RetryRimage later reads
            // back.
            File.WriteAllText(Path.Combine(printFolder, RimageRequestFile),
                              RimageBridgeClient.ToJson(request), new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
        }
        catch (IOException)
        {
            // The record is only a copy of the request; failing to write it must not stop the job.
        }
        // Submitted after the copy is saved, so a retry finds the same request the bridge was
        // sent.
        bridge.Submit(request);

        // Where the order sits in the bridge's queue.
        return Path.Combine(bridge.Sub("Queue"), spec.JobId + ".job.json");
    }

    /// <summary>
    /// Asks Rimage's bridge to stop a job; true if the request was passed on.
    /// </summary>
    /// <remarks>
    /// Only Rimage jobs are cancelled this way; for other publishers, and for a job the bridge does not
    /// know, false is returned.
    /// </remarks>
    public bool Cancel(string sessionId)
    {
        if (_writer.Kind != PublisherKind.Rimage)
            return false;

        var bridge = RimageClient();
        string jobId = bridge.CurrentJobId(sessionId);
        if (jobId.Length == 0)
            return false;

        bridge.RequestCancel(jobId);
        return true;
    }

    /// <summary>Retries a Rimage job that ended without success.</summary>
    /// <remarks>
    /// The request kept in the print folder is submitted again under a new job id, so the retry sends the
    /// same request the first attempt did. Without that record nothing is retried.
    /// </remarks>
    private bool RetryRimage(string sessionId)
    {
        var bridge = RimageClient();
        string jobId = bridge.CurrentJobId(sessionId);
        if (jobId.Length == 0)
            return false;

        RimageJobStatus status = bridge.ReadStatus(jobId);
        // Only a job that is over and did not succeed is retried; one that is still running or has
        // succeeded is left alone.
        if (!status.IsTerminal || status.IsSuccess)
            return false;

        string recordPath = Path.Combine(_settings.JobFolder, "TempCD", sessionId, "print", RimageRequestFile);
        if (!File.Exists(recordPath))
            return false;

        using JsonDocument doc = JsonDocument.Parse(File.ReadAllText(recordPath));
        JsonElement root = doc.RootElement;

        string Str(string key) => root.TryGetProperty(key, out JsonElement p) && p.ValueKind == JsonValueKind.String
            ? p.GetString() ?? "" : "";
        int Num(string key) => root.TryGetProperty(key, out JsonElement p) && p.TryGetInt32(out int v) ? v : 0;

        var fields = new List<KeyValuePair<string, string>>();
        if (root.TryGetProperty("LabelFields", out JsonElement labelFields) && labelFields.ValueKind == JsonValueKind.Object)
            foreach (JsonProperty p in labelFields.EnumerateObject())
                fields.Add(new KeyValuePair<string, string>(p.Name, p.Value.GetString() ?? ""));

        bridge.Submit(new RimageJobRequest
        {
            JobId = bridge.RetryJobId(sessionId),
            MediaFolder = Str("MediaFolder"),
            Media = Str("MediaType") == "DVDR" ? MediaType.DVD : MediaType.CD,
            Copies = Math.Max(1, Num("Copies")),
            VolumeName = Str("VolumeName"),
            LabelTemplate = Str("LabelTemplate"),
            LabelMode = Str("LabelMode") == "MultiPatient" ? RimageLabelMode.MultiPatient : RimageLabelMode.SinglePatient,
            LabelFields = fields,
            SourceJobId = Str("SourceJobId"),
            MediaNumber = Num("MediaNumber"),
            MediaCount = Num("MediaCount"),
        });
        _store.SetSessionStatus(sessionId, "Wait");
        return true;
    }

    /// <summary>Brings Rimage jobs' statuses in step with the bridge's tracking folders.</summary>
    private IReadOnlyList<string> RefreshRimage()
    {
        var changed = new List<string>();
        var bridge = RimageClient();

        foreach (BurnSessionRow session in _store.GetSessions(openOnly: false))
        {
            string jobId = bridge.CurrentJobId(session.SessionId);
            if (jobId.Length == 0)
                continue;

            RimageJobStatus job = bridge.ReadStatus(jobId);

            // A job being stopped waits until the bridge reports it over; one that did not succeed is then
            // removed.
            if (IsStopping(session.SessionId))
            {
                if (!job.IsTerminal)
                    continue;
                if (!job.IsSuccess)
                {
                    DeleteJob(session.SessionId);
                    Log?.Invoke($"[jobs] {session.SessionId}: stopped and removed");
                    changed.Add(session.SessionId);
                    continue;
                }
            }

            string status = job.ToBurnStatus();
            string message = job.Kind is RimageJobState.Cancelled or RimageJobState.Failed
                ? (job.ErrorMessage.Length > 0 ? job.ErrorMessage : job.Message) + (job.ErrorCode.Length > 0 ? " (" + job.ErrorCode + ")" : "")
                : job.IsTerminal ? "" : job.Attention;

            // Nothing is written or logged unless the status or the message has changed, so a
            // refresh that finds no change stays quiet.
            if (status == session.Status && message == (session.Message ?? ""))
                continue;

            if (job.IsSuccess)
            {
                _store.SetSessionStatus(session.SessionId, status, "", finished: true);
                _store.MarkSessionStudiesBurned(session.SessionId);
                if (_settings.MonthReport)
                    MonthlyReport.Append(_paths, _store, session.SessionId, DateTime.Now);
                // The staging folder is spent once the disc has succeeded.
                DiscBuilder.TryDelete(Path.Combine(_settings.JobFolder, "TempCD", session.SessionId));
            }
            else
            {
                _store.SetSessionStatus(session.SessionId, status, message);
            }

            LogState(session.SessionId, status, job.IsSuccess ? "" : message);
            changed.Add(session.SessionId);
        }
        return changed;
    }

    // ------------------------------ Refresh ------------------------------

    /// <summary>
    /// The status a job's signal files in the job folder say it has, or null when there is none.
    /// </summary>
    public static string? DetectStatus(string jobFolder, string sessionId, JobStatusFiles files)
    {
        bool Has(string extension) => File.Exists(Path.Combine(jobFolder, sessionId + extension));

        // When more than one file is there, the later check wins.
        string? status = null;
        if (Has(files.Waiting)) status = "Wait";
        if (Has(files.Preprocessing)) status = "Preprocessing";
        if (Has(files.InProcess)) status = "In-Process";
        if (Has(files.Completed)) status = "Completed";
        if (Has(files.Error)) status = "Error";
        if (files.Paused != null && Has(files.Paused)) status = "Pausing";
        return status;
    }

    /// <summary>
    /// For how long a PrimeraPro job's completed file must have been unchanged before the job is reported
    /// as completed while its batch is not yet over.
    /// </summary>
    public static readonly TimeSpan PrimeraStatusWait = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Reads the job folder and updates any job the database still had in flight; returns the ids
    /// whose status changed, so a caller can say what happened to them.
    /// </summary>
    public IReadOnlyList<string> RefreshStatuses()
    {
        var changed = new List<string>();
        if (_writer.Kind == PublisherKind.Rimage)
        {
            IReadOnlyList<string> rimageResult = RefreshRimage();
            CleanRemovedJobs();
            return rimageResult;
        }

        string jobFolder = _settings.JobFolder;
        if (jobFolder.Length == 0)
            return changed;

        foreach (BurnSessionRow session in _store.GetSessions(openOnly: false))
        {
            string? detected = DetectStatus(jobFolder, session.SessionId, _writer.StatusFiles);
            string? message = null;

            // A job the user has cancelled is removed once it has no status left or has failed.
            bool stopping = IsStopping(session.SessionId);
            // A cancelled job with no signal file left, or one that failed, has nothing more to
            // wait for and is deleted.
            if (stopping && (detected == null || detected == "Error"))
            {
                DeleteJob(session.SessionId);
                Log?.Invoke($"[jobs] {session.SessionId}: stopped and removed");
                changed.Add(session.SessionId);
                continue;
            }

            // A disc that finished before the cancellation reached it is reported as finished, and leaves
            // here the same way one that was not: there is nothing left to cancel.
            if (stopping && detected != "Completed")
            {
                if (detected == session.Status)
                    continue;
                // Cannot be null here, because the branch above has already handled a null status.
                _store.SetSessionStatus(session.SessionId, detected!, CancelMessage, finished: false);
                changed.Add(session.SessionId);
                continue;
            }

            if (detected != null)
            {
                if (_writer.Kind == PublisherKind.Primera)
                {
                    PrimeraJobStatus? job = PrimeraJobStatus.Read(jobFolder, session.SessionId);

                    // A completed job whose batch is still being written is reported on a later pass.
                    if (detected == "Completed" && PrimeraStillWriting(session.SessionId, job))
                        continue;

                    message = PrimeraMessage(detected, job);
                }

                if (detected == session.Status)
                {
                    // The same status is reported again only when the message has changed.
                    if (message == null || message == (session.Message ?? "")) continue;
                }

                if (detected == "Completed")
                {
                    _store.SetSessionStatus(session.SessionId, detected, message ?? "", finished: true);
                    _store.MarkSessionStudiesBurned(session.SessionId);
                    if (_settings.MonthReport)
                        MonthlyReport.Append(_paths, _store, session.SessionId, DateTime.Now);

                    // The signal file and the .PJL are no longer needed, and the staging folder is spent.
                    TryDeleteFile(Path.Combine(jobFolder, session.SessionId + _writer.StatusFiles.Completed));
                    TryDeleteFile(Path.Combine(jobFolder, session.SessionId + ".PJL"));
                    // The staging folder sits under the job folder's TempCD, the same place
                    // StagedFolder points to.
                    DiscBuilder.TryDelete(Path.Combine(jobFolder, "TempCD", session.SessionId));
                }
                else
                {
                    _store.SetSessionStatus(session.SessionId, detected, message ?? "");
                }

                LogState(session.SessionId, detected, message);
                changed.Add(session.SessionId);
            }
        }

        CleanRemovedJobs();
        return changed;
    }

    /// <summary>Asks that a job be tried again; true if there was a failed job to retry.</summary>
    /// <remarks>
    /// Renaming the error file back to the order's name puts the job in the publisher's queue again.
    /// </remarks>
    public bool Retry(string sessionId)
    {
        if (_writer.Kind == PublisherKind.Rimage)
            return RetryRimage(sessionId);

        string jobFolder = _settings.JobFolder;
        string error = Path.Combine(jobFolder, sessionId + _writer.StatusFiles.Error);
        if (!File.Exists(error))
            return false;

        // The error file already holds the order's contents; renaming it back to the order's
        // extension queues the job again.
        File.Move(error, Path.Combine(jobFolder, sessionId + _writer.OrderExtension), overwrite: true);
        _store.SetSessionStatus(sessionId, "Wait");
        Log?.Invoke($"[jobs] {sessionId}: queued again (retry)");
        return true;
    }

    private void LogState(string sessionId, string status, string? message)
    {
        Log?.Invoke($"[jobs] {sessionId}: {status}{(string.IsNullOrEmpty(message) ? "" : " - " + message)}");
    }

    private static void TryDeleteFile(string path)
    {
        try { File.Delete(path); }
        catch { /* best effort */ }
    }

    /// <summary>True while <paramref name="job"/>'s batch is not over and its completed file has only just been written.</summary>
    private bool PrimeraStillWriting(string sessionId, PrimeraJobStatus? job)
    {
        // JobState 2 and State 10 are taken to mean the batch is over; with no job file there is
        // nothing to wait for either.
        if (job == null || job.JobState == 2 || job.State == 10)
            return false; // the batch is over (or there is no PJL): the count in hand is final

        string completed = Path.Combine(_settings.JobFolder, sessionId + _writer.StatusFiles.Completed);
        // Measured against UTC on both sides, so a change of local time does not shorten or
        // stretch the wait.
        return DateTime.UtcNow - File.GetLastWriteTimeUtc(completed) < PrimeraStatusWait;
    }

    /// <summary>The job's own words on how its disc went, for the row's message.</summary>
    private string? PrimeraMessage(string status, PrimeraJobStatus? job)
    {
        // The spooler's last error, shown while a job is in process.
        string errorText = status == "In-Process"
            && PrimeraStatus.Read(_settings.JobFolder) is { ErrorNumber: not 0 } primeraError
                ? primeraError.ErrorText
                : "";

        // Statuses other than these three clear the row's message.
        if (status is not ("In-Process" or "Completed" or "Error"))
            return "";

        if (job == null)
            return errorText.Length > 0 ? errorText : null;

        return status switch
        {
            "Completed" => job.BadDiscs == 0 ? ""
                : JoinParts(
                    Translator.T("Completed, but {0} disc(s) were rejected.", job.BadDiscs),
                    job.Reasons),

            "Error" => JoinParts(
                job.Reasons.Length > 0 ? job.Reasons : job.Activity,
                job.BadDiscs > 0 ? Translator.T("{0} disc(s) were rejected.", job.BadDiscs) : ""),

            _ => JoinParts(
                job.Activity,
                job.BadDiscs > 0 ? Translator.T("{0} disc(s) were rejected.", job.BadDiscs) : "",
                errorText),
        };
    }

    public Func<string, bool>? CancelAtPublisher { get; set; }

    public Action<string>? Log { get; set; }

    private static string CancelMessage => Translator.T(
        "Cancel requested: the job leaves the list when the publisher has stopped.");
    private string StagedFolder(string sessionId) =>
        Path.Combine(_settings.JobFolder, "TempCD", sessionId);

    /// <summary>
    /// The cancel marker lives in the staging folder, so it disappears when the job's files are
    /// deleted.
    /// </summary>
    private bool IsStopping(string sessionId) =>
        _settings.JobFolder.Length > 0 && File.Exists(Path.Combine(StagedFolder(sessionId), CancelRequestedMarker));

    /// <summary>
    /// Takes a job out of the list, withdrawing it from its publisher first when it has not finished.
    /// </summary>
    /// <remarks>
    /// A job its publisher will not give up is either forgotten with its files kept (when
    /// <paramref name="force"/> is set) or left for the caller to ask about.
    /// </remarks>
    public RemoveJobResult RemoveJob(string sessionId, bool force = false)
    {
        // Finished jobs are looked up too, so they can be taken out of the list as well.
        BurnSessionRow? session = _store.GetSessions(openOnly: false)
            .FirstOrDefault(s => s.SessionId == sessionId);
        if (session == null)
            return new RemoveJobResult(RemoveJobOutcome.Unknown);

        // Without a job folder, or when the job is finished, there is nothing to withdraw and the
        // job is deleted straight away.
        if (_settings.JobFolder.Length > 0 && !session.Finished && !TryWithdraw(sessionId))
        {
            if (force)
                return Forget(sessionId);

            // Said to the caller rather than decided here: this is the one question that asks the
            // operator to give up his disc.
            return AskToStop(session);
        }

        DeleteJob(sessionId);
        return new RemoveJobResult(RemoveJobOutcome.Removed);
    }

    /// <summary>
    /// Asks the job's own publisher to give it up, and says whether it has.
    /// </summary>
    /// <remarks>
    /// A finished or failed job is given up. A job the publisher is working on is not. A job still waiting
    /// is withdrawn by taking its order away, which fails when the publisher holds it. A Rimage job the
    /// bridge has no status for is withdrawn by taking its order out of the bridge's queue.
    /// </remarks>
    private bool TryWithdraw(string sessionId)
    {
        bool Has(string extension) => File.Exists(Path.Combine(_settings.JobFolder, sessionId + extension));

        if (_writer.Kind == PublisherKind.Rimage)
        {
            var bridge = RimageClient();
            string jobId = bridge.CurrentJobId(sessionId);
            if (jobId.Length == 0)
                return true; // nothing was submitted

            RimageJobStatus job = bridge.ReadStatus(jobId);
            if (job.Found)
                return job.IsTerminal; // terminal jobs already left their queue

            // No status: the order may still be waiting in the bridge's queue.
            return TryTakeOrder(Path.Combine(bridge.Sub("Queue"), jobId + ".job.json"));
        }

        JobStatusFiles files = _writer.StatusFiles;

        // Checked first, because a job that has finished or failed is no longer held even if other
        // signal files are left behind.
        if (Has(files.Completed) || Has(files.Error))
            return true;
        if (Has(files.Preprocessing) || Has(files.InProcess) || (files.Paused != null && Has(files.Paused)))
            return false;

        // A job whose order is gone from the folder is not held by the publisher.
        string order = Path.Combine(_settings.JobFolder, sessionId + _writer.OrderExtension);
        if (!File.Exists(order))
            return !Has(files.Preprocessing) && !Has(files.InProcess);
        return TryTakeOrder(order);
    }

    /// <summary>
    /// Renames an order away and deletes it; false when it cannot be moved, because the publisher holds it.
    /// </summary>
    private static bool TryTakeOrder(string order)
    {
        string away = order + ".removed";
        try
        {
            // Renaming fails while the publisher has the order open. That failure is the test of
            // whether the job is held, which is why it is renamed before it is deleted.
            File.Move(order, away, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return false;
        }

        TryDeleteFile(away);
        return true;
    }

    /// <summary>Deletes the job even while the publisher is using it — at the user's own risk.</summary>
    private RemoveJobResult Forget(string sessionId)
    {
        try
        {
            if (_writer.Kind == PublisherKind.Rimage)
                Cancel(sessionId);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or RimageBridgeException)
        {
            // best effort: the record is forgotten regardless
        }

        // The record goes immediately, the staging stays, and the marker lets a later refresh finish the
        // removal once the publisher has let go of the job. An empty folder is created when there was no
        // staging at all.
        Directory.CreateDirectory(StagedFolder(sessionId));
        File.WriteAllText(Path.Combine(StagedFolder(sessionId), RemovedFromListMarker), _clock().ToString("s"));
        _store.DeleteSession(sessionId);
        Log?.Invoke($"[jobs] {sessionId}: removed from the list while the publisher had it; the prepared files are kept");
        return new RemoveJobResult(RemoveJobOutcome.RemovedFilesKept);
    }

    private void DeleteJob(string sessionId)
    {
        if (_settings.JobFolder.Length > 0)
            DeleteJobFiles(sessionId);

        _store.DeleteSession(sessionId);
    }

    /// <summary>
    /// Removes a job's files without touching its record.
    /// </summary>
    private void DeleteJobFiles(string sessionId)
    {
        // The staging is deleted for every publisher; only the job folder files below are specific
        // to the file-based publishers.
        DiscBuilder.TryDelete(StagedFolder(sessionId));

        // Rimage has no files of the job in the job folder: the staged folder is the entire job
        if (_writer.Kind == PublisherKind.Rimage)
            return;

        string jobFolder = _settings.JobFolder;
        JobStatusFiles files = _writer.StatusFiles;
        foreach (string? ext in new[]
        {
            _writer.OrderExtension, files.Waiting, files.Preprocessing, files.InProcess,
            files.Completed, files.Error, files.Paused, ".PTM", ".PJL",
        })
        {
            if (ext != null)
                TryDeleteFile(Path.Combine(jobFolder, sessionId + ext));
        }
    }

    /// <summary>
    /// Finishes the removal of any job that was removed from the list while its publisher had it, once
    /// the publisher has let go of it.
    /// </summary>
    private void CleanRemovedJobs()
    {
        string tempCdFolder = Path.Combine(_settings.JobFolder, "TempCD");
        // Without a job folder, the combined path would be relative, so nothing is cleaned.
        if (_settings.JobFolder.Length == 0 || !Directory.Exists(tempCdFolder))
            return;

        foreach (string folder in Directory.EnumerateDirectories(tempCdFolder))
        {
            if (!File.Exists(Path.Combine(folder, RemovedFromListMarker)))
                continue;

            string id = Path.GetFileName(folder);
            bool Has(string extension) => File.Exists(Path.Combine(_settings.JobFolder, id + extension));

            // Rimage's bridge says itself whether the job is over; the others are asked through their
            // signal files
            if (_writer.Kind == PublisherKind.Rimage)
            {
                var bridge = RimageClient();
                string jobId = bridge.CurrentJobId(id);
                // A job with no bridge id, or whose bridge job is over, is cleaned up.
                if (jobId.Length > 0 && !bridge.ReadStatus(jobId).IsTerminal)
                    continue;
            }
            else
            {
                JobStatusFiles files = _writer.StatusFiles;
                bool finished = Has(files.Completed) || Has(files.Error);
                bool stillWorking = Has(files.Waiting) || Has(files.Preprocessing) || Has(files.InProcess)
                                    || (files.Paused != null && Has(files.Paused));
                // A Completed or Error file outranks any leftover Waiting or In-Process file, so
                // such a job is cleaned.
                if (!finished && stillWorking)
                    continue;
            }

            DeleteJobFiles(id);
            Log?.Invoke($"[jobs] {id}: the publisher has let go of the removed job; its files are removed");
        }
    }

    /// <summary>
    /// Empty parts are dropped, so no separator is left hanging or doubled.
    /// </summary>
    internal static string JoinParts(params string[] parts) =>
        string.Join(" - ", parts.Where(p => p.Length > 0));

    /// <summary>
    /// Reports on the calling thread, unlike Progress&lt;T&gt;, so the stage's counts reach both
    /// listeners in order.
    /// </summary>
    private sealed class Inline<T>(Action<T> report) : IProgress<T>
    {
        public void Report(T value) => report(value);
    }
}
