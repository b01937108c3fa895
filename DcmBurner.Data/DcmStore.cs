/*
 * Keeps a SQLite catalogue of received DICOM objects, arranged as patients, studies, series and
 * images, together with burn sessions that link studies to disc jobs. Every public call opens its
 * own pooled connection through Connect, which switches on foreign keys and registers the uni_like
 * wildcard function, so any SQL that uses uni_like must run on such a connection. Construction
 * migrates the schema one step at a time. Open runs the integrity guard before that and the daily
 * backup after it. Ingest goes through Upsert, and browsing and searching read the same tables
 * back as row records. Burn sessions copy per-study metadata when they are created, so their
 * reports still have it after a study is deleted.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DcmBurner.Core.Storage;
using Microsoft.Data.Sqlite;

namespace DcmBurner.Data;

/// <summary>The database: patients → studies → series → images plus burn sessions, and the
/// search queries the browse UI is built on.</summary>
public sealed class DcmStore
{
    /// <summary>
    /// Built once in the constructor and reused by every Connect call; pooling is on, so the open
    /// and close done on each call can reuse underlying connections.
    /// </summary>
    private readonly string _connectionString;
    /// <summary>
    /// The database path as given, kept for DailyBackup, which copies the file itself rather than
    /// going through a connection.
    /// </summary>
    private readonly string _file;

    /// <summary>
    /// Creating the store always runs Migrate, so an instance never works against a schema older
    /// than Schema.Version, and a database newer than that makes the constructor throw.
    /// </summary>
    public DcmStore(string databaseFile)
    {
        _file = databaseFile;
        // GetFullPath comes first so that a bare file name such as "store.db" still yields a real
        // folder (the current one) instead of an empty directory string; CreateDirectory does
        // nothing when the folder already exists.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(databaseFile))!);
        // ReadWriteCreate lets the first run create the file; DefaultTimeout is the command
        // timeout, in seconds, for commands on these connections.
        _connectionString = new SqliteConnectionStringBuilder
        {
            DataSource = databaseFile,
            Mode = SqliteOpenMode.ReadWriteCreate,
            DefaultTimeout = 15,
            Pooling = true,
        }.ToString();
        // Migrate opens the first connection of the store, so this is also where the file is
        // switched to WAL mode.
        Migrate();
    }

    /// <summary>The outcome of the startup integrity check, if the database file existed.</summary>
    public GuardReport? Recovery { get; init; }

    /// <summary>Opens the database at the paths' location — checking it first, repairing or
    /// quarantining it when needed, and keeping the daily backup current.</summary>
    public static DcmStore Open(AppPaths paths, Action<string>? log = null)
    {
        // Folders are created before the guard looks at the database file, so both the guard and
        // the constructor find their directory in place.
        paths.EnsureCreated();
        // The guard runs before the constructor, so its work on the file is done before Migrate
        // opens it; its report is kept on Recovery.
        var report = DatabaseGuard.Prepare(paths.DatabaseFile, DateTime.Now, log);
        var store = new DcmStore(paths.DatabaseFile) { Recovery = report };
        store.DailyBackup(log);     // after Migrate: the copy that gets kept is the current schema
        return store;
    }

    /// <summary>Copies the database to the backup folder once per day. Returns whether a copy was made.</summary>
    public bool DailyBackup(Action<string>? log = null) => DatabaseGuard.BackupDaily(_file, DateTime.Now, log);

    /// <summary>
    /// Every statement in the class runs on a connection from here. The settings below belong to
    /// one connection in SQLite, so they are applied on each open, pooled connections included.
    /// </summary>
    private SqliteConnection Connect()
    {
        var c = new SqliteConnection(_connectionString);
        c.Open();
        // SQLite leaves foreign-key enforcement off unless a connection turns it on, so without
        // this the schema's constraints would not be checked on this connection.
        Exec(c, "PRAGMA foreign_keys = ON;");
        // Registers uni_like, the wildcard matcher that the browse and search filters call. The
        // function exists only on this connection, and marking it deterministic tells SQLite that
        // equal inputs always give equal results.
        c.CreateFunction("uni_like", (string value, string pattern) => TextMatch.IsMatch(value, pattern),
            isDeterministic: true);
        return c;
    }

    /// <summary>
    /// Applies pending schema steps. Schema.Steps[v] takes the database from version v to v+1, and
    /// the reached version is stored in SQLite's user_version. For example, a file at version 2
    /// with Schema.Version 4 runs Steps[2] and Steps[3] and ends at 4, while a newly created file
    /// starts at 0 and runs every step.
    /// </summary>
    private void Migrate()
    {
        using var c = Connect();
        // WAL mode is a property of the database file, so setting it here carries over to every
        // later connection.
        Exec(c, "PRAGMA journal_mode = WAL;");
        // SQLite reports user_version 0 for a freshly created file, which makes the loop below run
        // from the first step.
        int version = Convert.ToInt32(Scalar(c, "PRAGMA user_version;"));
        if (version > Schema.Version)
            throw new InvalidOperationException($"Database version {version} is newer than this program supports ({Schema.Version}).");
        // Each step commits together with its own version bump. A failing step rolls back only
        // itself and leaves user_version at the last completed step, so the next start resumes
        // from there.
        for (int v = version; v < Schema.Version; v++)
        {
            using var tx = c.BeginTransaction();
            Exec(c, Schema.Steps[v], tx);
            Exec(c, $"PRAGMA user_version = {v + 1};", tx);
            tx.Commit();
        }
    }

    // --- plumbing -----------------------------------------------------------

    private static void Exec(SqliteConnection c, string sql, SqliteTransaction? tx = null,
        params (string name, object? value)[] p)
    {
        // Runs one non-query with named parameters; when a transaction is passed, it must come
        // from the same connection c.
        using var cmd = c.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = sql;
        // C# null values are bound as DBNull so they reach SQLite as SQL NULL.
        foreach (var (name, value) in p) cmd.Parameters.AddWithValue(name, value ?? DBNull.Value);
        cmd.ExecuteNonQuery();
    }

    private static object? Scalar(SqliteConnection c, string sql, params (string name, object? value)[] p)
    {
        using var cmd = c.CreateCommand();
        cmd.CommandText = sql;
        foreach (var (name, value) in p) cmd.Parameters.AddWithValue(name, value ?? DBNull.Value);
        return cmd.ExecuteScalar();
    }

    /// <summary>
    /// Opens a connection just for this query, maps each row with map and returns the fully read
    /// list. The results therefore outlive the connection, which is disposed on return.
    /// </summary>
    private List<T> Query<T>(string sql, Func<SqliteDataReader, T> map,
        params (string name, object? value)[] p)
    {
        using var c = Connect();
        using var cmd = c.CreateCommand();
        cmd.CommandText = sql;
        foreach (var (name, value) in p) cmd.Parameters.AddWithValue(name, value ?? DBNull.Value);
        using var r = cmd.ExecuteReader();
        var list = new List<T>();
        while (r.Read()) list.Add(map(r));
        return list;
    }

    /// <summary>
    /// Reads a nullable REAL column, giving null for SQL NULL instead of throwing; the window
    /// center and width can be absent.
    /// </summary>
    private static double? Dbl(SqliteDataReader r, int i) => r.IsDBNull(i) ? null : r.GetDouble(i);

    // --- ingest -------------------------------------------------------------

    /// <summary>Inserts or refreshes one stored instance. Empty patient values never overwrite
    /// filled-in ones; UIDs are unique, so re-filing the same object does not duplicate it.
    /// Returns whether the image was new (callers use it for byte accounting).</summary>
    public bool Upsert(InstanceRecord instance)
    {
        // Patient, study, series and image rows are written in one transaction, so a failure
        // part-way leaves none of them.
        using var c = Connect();
        using var tx = c.BeginTransaction();
        // For a PatientID already stored, each field is replaced only by a non-empty new value. An
        // instance carrying name "" keeps the stored name, while one with a new non-empty name
        // overwrites it.
        Exec(c, """
            INSERT INTO patients (patient_id, name, birth_date, sex) VALUES ($pid, $name, $bd, $sex)
            ON CONFLICT(patient_id) DO UPDATE SET
                name       = CASE WHEN excluded.name       <> '' THEN excluded.name       ELSE name       END,
                birth_date = CASE WHEN excluded.birth_date <> '' THEN excluded.birth_date ELSE birth_date END,
                sex        = CASE WHEN excluded.sex        <> '' THEN excluded.sex        ELSE sex        END;
            """, tx, ("$pid", instance.PatientId), ("$name", instance.PatientName), ("$bd", instance.PatientBirthDate), ("$sex", instance.PatientSex));
        // The row may have been updated rather than inserted, so its internal key is read back by
        // PatientID instead of being taken from the insert.
        long patientKey = Convert.ToInt64(Scalar(c, "SELECT id FROM patients WHERE patient_id = $pid;", ("$pid", instance.PatientId)));
        // Because of DO NOTHING, the first instance filed for a study fixes its descriptive
        // fields, free fields, source AE and received_at, and later instances of the same study
        // change none of them. received_at is UTC in a fixed-width layout, so text order is time
        // order.
        Exec(c, """
            INSERT INTO studies (study_uid, patient_key, study_id, study_date, study_time, description, accession_number,
                                 referring_physician, manufacturer, free_1, free_2, free_3, free_4, free_5, source_ae, received_at)
            VALUES ($uid, $pk, $sid, $sd, $st, $desc, $acc, $ref, $man, $f1, $f2, $f3, $f4, $f5, $ae, $now)
            ON CONFLICT(study_uid) DO NOTHING;
            """, tx, ("$uid", instance.StudyUid), ("$pk", patientKey), ("$sid", instance.StudyId), ("$sd", instance.StudyDate),
            ("$st", instance.StudyTime), ("$desc", instance.StudyDescription), ("$acc", instance.AccessionNumber),
            ("$ref", instance.ReferringPhysician), ("$man", instance.Manufacturer),
            ("$f1", instance.Free1), ("$f2", instance.Free2), ("$f3", instance.Free3), ("$f4", instance.Free4), ("$f5", instance.Free5),
            ("$ae", instance.SourceAeTitle), ("$now", DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss")));
        // In the same way, the first instance of a series fixes its number, modality and
        // description.
        Exec(c, """
            INSERT INTO series (series_uid, study_uid, number, modality, description) VALUES ($s, $st, $n, $m, $d)
            ON CONFLICT(series_uid) DO NOTHING;
            """, tx, ("$s", instance.SeriesUid), ("$st", instance.StudyUid), ("$n", instance.SeriesNumber),
            ("$m", instance.Modality), ("$d", instance.SeriesDescription));
        // Checked before the write below, because after it the row exists either way and the count
        // would always be 1.
        bool isNew = Convert.ToInt32(Scalar(c, "SELECT COUNT(*) FROM images WHERE sop_uid = $u;", ("$u", instance.SopUid))) == 0;
        // INSERT OR REPLACE keys on the SOP UID, so a re-filed object replaces its old row with
        // the new file, size and image fields instead of adding a second row.
        Exec(c, """
            INSERT OR REPLACE INTO images (sop_uid, series_uid, instance_number, sop_class_uid, transfer_syntax_uid,
                                           rows, columns, frames, window_center, window_width, file, file_size)
            VALUES ($sop, $ser, $in, $cls, $ts, $r, $c, $f, $wc, $ww, $file, $size);
            """, tx, ("$sop", instance.SopUid), ("$ser", instance.SeriesUid), ("$in", instance.InstanceNumber),
            ("$cls", instance.SopClassUid), ("$ts", instance.TransferSyntaxUid),
            ("$r", instance.Rows), ("$c", instance.Columns), ("$f", instance.Frames), ("$wc", instance.WindowCenter), ("$ww", instance.WindowWidth),
            ("$file", instance.RelativeFile), ("$size", instance.FileSize));
        // New content arrived for this study → it counts as not-yet-burned again.
        if (isNew) Exec(c, "UPDATE studies SET burned = 0 WHERE study_uid = $u;", tx, ("$u", instance.StudyUid));
        tx.Commit();
        return isNew;
    }

    // --- browse -------------------------------------------------------------

    /// <summary>Patients, newest received study first, optionally filtered by a wildcard pattern
    /// on name or PatientID.</summary>
    public List<PatientRow> GetPatients(string? nameOrIdFilter = null)
    {
        // LEFT JOIN keeps patients that have no studies, giving them a study count of 0 and,
        // through IFNULL, a burned count of 0. Summing the 0/1 burned flags gives how many of the
        // patient's studies are burned. The subquery takes the source AE of the most recently
        // received study. The WHERE line is inserted only for a non-blank filter.
        var sql = """
            SELECT p.id, p.patient_id, p.name, p.birth_date, p.sex, COUNT(s.study_uid), IFNULL(SUM(s.burned), 0),
                   IFNULL((SELECT x.source_ae FROM studies x WHERE x.patient_key = p.id ORDER BY x.received_at DESC LIMIT 1), '')
            FROM patients p LEFT JOIN studies s ON s.patient_key = p.id
            """ + "\n" + (string.IsNullOrWhiteSpace(nameOrIdFilter) ? "" : "WHERE uni_like(p.name, $f) OR uni_like(p.patient_id, $f)") +
            "\n" + """
            GROUP BY p.id ORDER BY IFNULL(MAX(s.received_at), '') DESC, p.name, p.patient_id;
            """;
        // Patients are ordered by their latest received_at, newest first. A patient without
        // studies gets '' there, which sorts after every timestamp in descending order, so such
        // patients come last, then by name and ID. The filter value is trimmed before matching.
        return Query(sql,
            r => new PatientRow(r.GetInt64(0), r.GetString(1), r.GetString(2), r.GetString(3), r.GetString(4),
                                r.GetInt32(5), r.GetInt32(6), r.GetString(7)),
            ("$f", string.IsNullOrWhiteSpace(nameOrIdFilter) ? null : nameOrIdFilter.Trim()));
    }

    /// <summary>Open (unfinished) burn-session associations. The owning patient comes from the
    /// association row; the study may be purged any time.</summary>
    public List<OpenStudyState> GetOpenStudyStates() => Query(
        """
        SELECT x.study_uid, x.patient_id, b.status, b.message, b.session_id
        FROM burn_session_studies x JOIN burn_sessions b ON b.session_id = x.session_id
        WHERE b.finished = 0;
        """, r => new OpenStudyState(r.GetString(0), r.GetString(1), r.GetString(2), r.GetString(3), r.GetString(4)));

    /// <summary>An opaque fingerprint of the browseable content; it changes whenever patients,
    /// studies, burned flags, images or open sessions change.</summary>
    public string BrowseStamp() =>
        Query("""
            SELECT (SELECT COUNT(*) FROM patients) || '/' || (SELECT COUNT(*) FROM studies) || '/'
                   || IFNULL((SELECT SUM(burned) FROM studies), 0) || '/' || (SELECT COUNT(*) FROM images) || '/'
                   || IFNULL((SELECT group_concat(x, ',') FROM (SELECT session_id || status AS x FROM burn_sessions WHERE finished = 0 ORDER BY session_id)), '');
            """, r => r.GetString(0)).FirstOrDefault() ?? "";

    /// <summary>Studies of one patient — newest first.</summary>
    public List<StudyRow> GetStudies(string patientId) => Query(
        """
        SELECT s.study_uid, s.patient_key, p.patient_id, p.name, s.study_id, s.study_date, s.study_time, s.description,
               s.accession_number,
               IFNULL((SELECT group_concat(DISTINCT modality) FROM series WHERE study_uid = s.study_uid), ''),
               (SELECT COUNT(*) FROM images i JOIN series se ON se.series_uid = i.series_uid WHERE se.study_uid = s.study_uid),
               IFNULL((SELECT SUM(i.file_size) FROM images i JOIN series se ON se.series_uid = i.series_uid WHERE se.study_uid = s.study_uid), 0),
               s.burned, s.received_at, s.source_ae
        FROM studies s JOIN patients p ON p.id = s.patient_key
        WHERE p.patient_id = $pid
        ORDER BY s.study_date DESC, s.study_time DESC;
        """, r => new StudyRow(r.GetString(0), r.GetInt64(1), r.GetString(2), r.GetString(3), r.GetString(4),
            r.GetString(5), r.GetString(6), r.GetString(7), r.GetString(8), r.GetString(9),
            r.GetInt32(10), r.GetInt64(11), r.GetInt32(12) != 0, r.GetString(13), r.GetString(14)),
        ("$pid", patientId));

    /// <summary>
    /// Lists a study's series by series number, with the UID breaking ties. The last column counts
    /// only images whose stored rows value is above zero, next to the total image count.
    /// </summary>
    public List<SeriesRow> GetSeries(string studyUid) => Query(
        """
        SELECT se.series_uid, se.study_uid, se.number, se.modality, se.description,
               (SELECT COUNT(*) FROM images WHERE series_uid = se.series_uid),
               (SELECT COUNT(*) FROM images WHERE series_uid = se.series_uid AND rows > 0)
        FROM series se WHERE se.study_uid = $u ORDER BY se.number, se.series_uid;
        """, r => new SeriesRow(r.GetString(0), r.GetString(1), r.GetInt32(2), r.GetString(3), r.GetString(4),
            r.GetInt32(5), r.GetInt32(6)), ("$u", studyUid));

    /// <summary>
    /// Returns a series' images by instance number, with the SOP UID breaking ties; window center
    /// and width come back as null when not stored.
    /// </summary>
    public List<ImageRow> GetImages(string seriesUid) => Query(
        """
        SELECT sop_uid, series_uid, instance_number, sop_class_uid, transfer_syntax_uid, rows, columns, frames,
               window_center, window_width, file, file_size
        FROM images WHERE series_uid = $u ORDER BY instance_number, sop_uid;
        """, r => new ImageRow(r.GetString(0), r.GetString(1), r.GetInt32(2), r.GetString(3), r.GetString(4),
            r.GetInt32(5), r.GetInt32(6), r.GetInt32(7), Dbl(r, 8), Dbl(r, 9), r.GetString(10), r.GetInt64(11)),
        ("$u", seriesUid));

    /// <summary>The stored path of one image, or null when it is unknown.</summary>
    public string? FindImageFile(string sopUid) =>
        Query("SELECT file FROM images WHERE sop_uid = $u;", r => r.GetString(0),
            ("$u", sopUid)).FirstOrDefault();

    /// <summary>The distinct, non-empty source-AE titles of the given studies. Empty when none of
    /// them have one.</summary>
    public List<string> GetSourceAes(IReadOnlyCollection<string> studyUids)
    {
        // An empty set returns at once without opening a connection.
        if (studyUids.Count == 0) return [];
        // One named parameter per UID: three UIDs give $u0,$u1,$u2. These are joined into the IN
        // list and bound to the UIDs in the same order, so the UID values never become part of the
        // SQL text.
        string[] names = [.. studyUids.Select((_, i) => "$u" + i)];
        return Query($"SELECT DISTINCT source_ae FROM studies WHERE study_uid IN ({string.Join(",", names)}) AND source_ae <> '';",
            r => r.GetString(0), [.. studyUids.Select((u, i) => (names[i], (object?)u))]);
    }

    /// <summary>Image count per study.</summary>
    public Dictionary<string, int> GetStudyImageCounts(IReadOnlyCollection<string> studyUids)
    {
        // The counts come from an inner join grouped by study, so a study with no images, or a UID
        // not in the store, gets no entry; a missing key means no images were found.
        if (studyUids.Count == 0) return new Dictionary<string, int>();
        // Parameter names are built as in GetSourceAes.
        string[] names = [.. studyUids.Select((_, i) => "$u" + i)];
        return Query($"""
            SELECT se.study_uid, COUNT(*) FROM images i JOIN series se ON se.series_uid = i.series_uid
            WHERE se.study_uid IN ({string.Join(",", names)}) GROUP BY se.study_uid;
            """, r => (r.GetString(0), r.GetInt32(1)), [.. studyUids.Select((u, i) => (names[i], (object?)u))])
            .ToDictionary(x => x.Item1, x => x.Item2);
    }

    // --- searching ----------------------------------------------------------
    // One WHERE clause built from the criteria, shared by the count and the page. The study UID
    // closes every ordering so paging is stable.

    public StudySearchResult SearchStudies(StudyCriteria criteria)
    {
        // Each active criterion adds one condition to where and its bound value to p. All
        // conditions are joined with AND, so criteria with nothing set match every study.
        var where = new List<string>();
        var p = new List<(string, object?)>();

        // Adds a uni_like condition for one text criterion. A blank or whitespace-only value adds
        // nothing, and values are trimmed, so "  SMITH  " is matched as "SMITH".
        void Wild(string column, string? value, string name)
        {
            if (string.IsNullOrWhiteSpace(value)) return;
            where.Add($"uni_like({column}, {name})");
            p.Add((name, value.Trim()));
        }
        // Every criterion gets its own parameter name, so any combination of them can be active at
        // once.
        Wild("p.name", criteria.PatientName, "$pn");
        Wild("p.patient_id", criteria.PatientId, "$pi");
        Wild("s.accession_number", criteria.AccessionNumber, "$ac");
        Wild("s.study_id", criteria.StudyId, "$si");
        Wild("s.description", criteria.Description, "$de");
        Wild("s.referring_physician", criteria.ReferringPhysician, "$rp");
        Wild("s.source_ae", criteria.SourceAe, "$ae");
        // A study may carry several modality values; any of them matching is enough.
        if (!string.IsNullOrWhiteSpace(criteria.Modality))
        {
            where.Add("EXISTS (SELECT 1 FROM series m WHERE m.study_uid = s.study_uid AND uni_like(m.modality, $mo))");
            p.Add(("$mo", criteria.Modality.Trim()));
        }
        // Ranges over the opaque DICOM date/timestamp strings — zero-padded fixed width, so
        // lexicographic order is chronological order.
        if (!string.IsNullOrWhiteSpace(criteria.DateFrom))     { where.Add("s.study_date >= $df");  p.Add(("$df", criteria.DateFrom.Trim())); }
        // Both date bounds are inclusive, and either one may be given alone for an open-ended
        // range.
        if (!string.IsNullOrWhiteSpace(criteria.DateTo))       { where.Add("s.study_date <= $dt");  p.Add(("$dt", criteria.DateTo.Trim())); }
        // received_at holds the UTC text written at ingest, so received bounds compare correctly
        // only when they use the same "yyyy-MM-dd HH:mm:ss" layout.
        if (!string.IsNullOrWhiteSpace(criteria.ReceivedFrom)) { where.Add("s.received_at >= $rf"); p.Add(("$rf", criteria.ReceivedFrom.Trim())); }
        if (!string.IsNullOrWhiteSpace(criteria.ReceivedTo))   { where.Add("s.received_at <= $rt"); p.Add(("$rt", criteria.ReceivedTo.Trim())); }
        // A null Burned leaves the flag unfiltered; true selects burned studies (1) and false
        // selects unburned ones (0).
        if (criteria.Burned is { } b) { where.Add("s.burned = $bu"); p.Add(("$bu", b ? 1 : 0)); }
        // Restricts results to an explicit UID list, with one placeholder per UID ($iu0, $iu1, …),
        // built as in GetSourceAes.
        if (criteria.IncludeUids.Count > 0)
        {
            string[] names = [.. criteria.IncludeUids.Select((_, i) => "$iu" + i)];
            where.Add($"s.study_uid IN ({string.Join(",", names)})");
            p.AddRange(criteria.IncludeUids.Select((u, i) => (names[i], (object?)u)));
        }
        // If any query is in Pending mode, results are limited to studies linked to a burn session
        // not yet finished; queries in other modes add nothing here.
        if (criteria.Queries.Any(q => q.Mode == QueryMode.Pending))
            where.Add("s.study_uid IN (SELECT x.study_uid FROM burn_session_studies x JOIN burn_sessions b ON b.session_id = x.session_id WHERE b.finished = 0)");

        // With no conditions, whereSql is empty and both statements below read every study.
        string whereSql = where.Count == 0 ? "" : "WHERE " + string.Join(" AND ", where);
        // Only these fixed column expressions can reach ORDER BY. The sort name is matched
        // case-insensitively, so "StudyDate" and "studydate" are the same, and any unknown name
        // falls back to study date.
        string column = criteria.Sort.ToLowerInvariant() switch
        {
            "patientname" => "p.name",
            "patientid" => "p.patient_id",
            "studydate" => "s.study_date",
            "accessionnumber" => "s.accession_number",
            "description" => "s.description",
            "received" or "receivedat" => "s.received_at",
            "imagecount" or "images" => "(SELECT COUNT(*) FROM images i JOIN series se ON se.series_uid = i.series_uid WHERE se.study_uid = s.study_uid)",
            _ => "s.study_date",
        };
        string dir = criteria.Descending ? "DESC" : "ASC";
        // study_time follows the chosen direction, and study_uid always ascends last, so rows with
        // equal sort keys keep a fixed order from page to page.
        string order = $"{column} {dir}, s.study_time {dir}, s.study_uid";

        // Take is held between 1 and 1000 and Skip at 0 or more: Take 0 becomes 1, Take 5000
        // becomes 1000, and Skip -3 becomes 0. As plain ints, they are written straight into LIMIT
        // and OFFSET.
        int take = Math.Clamp(criteria.Take, 1, 1000), skip = Math.Max(0, criteria.Skip);
        using var conn = Connect();
        // The total counts every match regardless of paging. It uses the same WHERE text and
        // parameters as the page, so it agrees with the page's filter.
        int total = Convert.ToInt32(ScalarWith(conn,
            $"SELECT COUNT(*) FROM studies s JOIN patients p ON p.id = s.patient_key {whereSql};", p));
        // The page is read through Query, on a connection of its own, with the same parameter list
        // turned into an array.
        var rows = Query($"""
            SELECT s.study_uid, p.patient_id, p.name, p.birth_date, p.sex, s.study_id, s.study_date, s.study_time, s.description,
                   s.accession_number, s.referring_physician,
                   IFNULL((SELECT group_concat(DISTINCT modality) FROM series WHERE study_uid = s.study_uid), ''),
                   s.source_ae,
                   (SELECT COUNT(*) FROM series WHERE study_uid = s.study_uid),
                   (SELECT COUNT(*) FROM images i JOIN series se ON se.series_uid = i.series_uid WHERE se.study_uid = s.study_uid),
                   IFNULL((SELECT SUM(i.file_size) FROM images i JOIN series se ON se.series_uid = i.series_uid WHERE se.study_uid = s.study_uid), 0),
                   s.burned, s.received_at
            FROM studies s JOIN patients p ON p.id = s.patient_key
            {whereSql}
            ORDER BY {order}
            LIMIT {take} OFFSET {skip};
            """, r => new StudyHit(r.GetString(0), r.GetString(1), r.GetString(2), r.GetString(3), r.GetString(4),
                r.GetString(5), r.GetString(6), r.GetString(7), r.GetString(8), r.GetString(9), r.GetString(10),
                r.GetString(11), r.GetString(12), r.GetInt32(13), r.GetInt32(14), r.GetInt64(15), r.GetInt32(16) != 0,
                r.GetString(17)), p.ToArray());
        return new StudySearchResult(rows, total);
    }

    /// <summary>
    /// Turns the list built in SearchStudies into the params array that Scalar takes.
    /// </summary>
    private static object? ScalarWith(SqliteConnection c, string sql, List<(string, object?)> p) => Scalar(c, sql, p.ToArray());

    /// <summary>Deletes one study row and returns the files of its images; patients left without
    /// studies go too.</summary>
    public List<string> DeleteStudy(string studyUid)
    {
        // Image files are collected first, on a separate connection, so the caller receives the
        // files the study held before the delete and can remove them.
        var files = Query("SELECT i.file FROM images i JOIN series se ON se.series_uid = i.series_uid WHERE se.study_uid = $u;",
            r => r.GetString(0), ("$u", studyUid));
        using (var c = Connect())
        using (var tx = c.BeginTransaction())
        {
            Exec(c, "DELETE FROM studies WHERE study_uid = $u;", tx, ("$u", studyUid));
            // Removes every patient left without studies, not only the patient of this study.
            Exec(c, "DELETE FROM patients WHERE id NOT IN (SELECT patient_key FROM studies);", tx);
            tx.Commit();
        }
        return files;
    }

    /// <summary>Every stored study with its receive time, oldest first.</summary>
    public List<(string StudyUid, string ReceivedAt)> GetStudyInventory() => Query(
        "SELECT study_uid, received_at FROM studies ORDER BY received_at ASC, study_uid ASC;",
        r => (r.GetString(0), r.GetString(1)));

    /// <summary>Studies referenced by a session not yet marked finished.</summary>
    public HashSet<string> GetStudiesInOpenSessions() => Query(
        "SELECT DISTINCT s.study_uid FROM burn_session_studies s JOIN burn_sessions b ON b.session_id = s.session_id WHERE b.finished = 0;",
        r => r.GetString(0)).ToHashSet();

    /// <summary>The study UIDs associated with one session.</summary>
    public List<string> GetSessionStudyUids(string sessionId) => Query(
        "SELECT study_uid FROM burn_session_studies WHERE session_id = $s;",
        r => r.GetString(0), ("$s", sessionId));

    /// <summary>Deletes one burn session.</summary>
    public void DeleteSession(string sessionId)
    {
        using var c = Connect();
        Exec(c, "DELETE FROM burn_sessions WHERE session_id = $s;", null, ("$s", sessionId));
    }

    /// <summary>Removes finished sessions none of whose associated studies still exist. Returns the
    /// number of sessions removed.</summary>
    public int DeleteFinishedSessionsWithoutStudies()
    {
        // The subquery lists sessions that still have at least one existing study. Finished
        // sessions outside that list are deleted, including finished sessions with no association
        // rows at all. Unfinished sessions are kept whatever the state of their studies.
        using var c = Connect();
        using var cmd = c.CreateCommand();
        cmd.CommandText = """
            DELETE FROM burn_sessions WHERE finished = 1 AND session_id NOT IN
              (SELECT bs.session_id FROM burn_session_studies bs JOIN studies st ON st.study_uid = bs.study_uid);
            """;
        // ExecuteNonQuery reports how many rows the statement deleted, which is the number of
        // sessions removed.
        return cmd.ExecuteNonQuery();
    }

    /// <summary>Empties the database (file cleanup is the caller's job). Burn sessions go too.</summary>
    public void ClearAll()
    {
        using var c = Connect();
        using var tx = c.BeginTransaction();
        // Tables are emptied children first: associations before sessions, images before series,
        // series before studies and studies before patients. With foreign keys on, no row is
        // deleted while rows that reference it remain, and the single transaction makes the clear
        // all or nothing.
        foreach (string t in new[] { "burn_session_studies", "burn_sessions", "images", "series", "studies", "patients" })
            Exec(c, $"DELETE FROM {t};", tx);
        tx.Commit();
    }

    /// <summary>
    /// Lists every image file of the given studies for burning. Rows are ordered by patient, then
    /// study date and time, series number and instance number, with UIDs breaking ties, so files
    /// come grouped patient by patient and study by study. Empty input returns an empty list
    /// without a query.
    /// </summary>
    public List<BurnImageRow> GetBurnImages(IReadOnlyCollection<string> studyUids)
    {
        if (studyUids.Count == 0) return [];
        string[] names = [.. studyUids.Select((_, i) => "$u" + i)];
        return Query($"""
            SELECT p.patient_id, s.study_uid, se.series_uid, i.sop_uid, i.file, i.file_size
            FROM images i
            JOIN series se ON se.series_uid = i.series_uid
            JOIN studies s ON s.study_uid = se.study_uid
            JOIN patients p ON p.id = s.patient_key
            WHERE s.study_uid IN ({string.Join(",", names)})
            ORDER BY p.patient_id, s.study_date, s.study_time, s.study_uid, se.number, i.instance_number, i.sop_uid;
            """, r => new BurnImageRow(r.GetString(0), r.GetString(1), r.GetString(2), r.GetString(3),
                r.GetString(4), r.GetInt64(5)), [.. studyUids.Select((u, i) => (names[i], (object?)u))]);
    }

    /// <summary>
    /// Returns the full descriptive fields, including the five free fields, for the given studies.
    /// UIDs not in the store yield no row, and without ORDER BY the row order is not fixed.
    /// </summary>
    public List<StudyDetail> GetStudyDetails(IReadOnlyCollection<string> studyUids)
    {
        if (studyUids.Count == 0) return [];
        string[] names = [.. studyUids.Select((_, i) => "$u" + i)];
        return Query($"""
            SELECT s.study_uid, p.patient_id, p.name, p.birth_date, p.sex, s.study_id, s.study_date, s.study_time, s.description,
                   s.accession_number, s.referring_physician,
                   IFNULL((SELECT group_concat(DISTINCT modality) FROM series WHERE study_uid = s.study_uid), ''),
                   s.free_1, s.free_2, s.free_3, s.free_4, s.free_5
            FROM studies s JOIN patients p ON p.id = s.patient_key
            WHERE s.study_uid IN ({string.Join(",", names)});
            """, r => new StudyDetail(r.GetString(0), r.GetString(1), r.GetString(2), r.GetString(3), r.GetString(4),
                r.GetString(5), r.GetString(6), r.GetString(7), r.GetString(8), r.GetString(9), r.GetString(10),
                r.GetString(11), r.GetString(12), r.GetString(13), r.GetString(14), r.GetString(15), r.GetString(16)),
            [.. studyUids.Select((u, i) => (names[i], (object?)u))]);
    }

    // --- burn sessions ------------------------------------------------------

    public void CreateBurnSession(BurnSessionRow s, IEnumerable<(string StudyUid, string PatientId)> studies)
    {
        using var c = Connect();
        using var tx = c.BeginTransaction();
        // A new session always starts with finished = 0. An empty CreatedAt is replaced by the
        // current local time in the same text layout used elsewhere, so created_at sorts as text
        // in GetSessions.
        Exec(c, """
            INSERT INTO burn_sessions (session_id, created_at, copies, media, status, message, image_count, byte_size, single_patient, finished)
            VALUES ($id, $at, $cp, $m, $st, $msg, $ic, $bs, $sp, 0);
            """, tx, ("$id", s.SessionId), ("$at", string.IsNullOrEmpty(s.CreatedAt) ? DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") : s.CreatedAt),
            ("$cp", s.Copies), ("$m", s.Media), ("$st", s.Status), ("$msg", s.Message), ("$ic", s.ImageCount),
            ("$bs", s.ByteSize), ("$sp", s.SinglePatient ? 1 : 0));
        // Each study is linked with the PatientID supplied by the caller, not one read from the
        // study row; INSERT OR IGNORE skips any pair that conflicts with an existing row instead
        // of failing the transaction.
        foreach (var (study, patient) in studies)
            Exec(c, "INSERT OR IGNORE INTO burn_session_studies (session_id, study_uid, patient_id) VALUES ($s, $u, $p);",
                tx, ("$s", s.SessionId), ("$u", study), ("$p", patient));
        // Freeze the metadata per association so source purges cannot rewrite milestone history.
        Exec(c, """
            UPDATE burn_session_studies SET
                patient_name = COALESCE((SELECT p.name FROM studies st JOIN patients p ON p.id = st.patient_key WHERE st.study_uid = burn_session_studies.study_uid), ''),
                study_description = COALESCE((SELECT st.description FROM studies st WHERE st.study_uid = burn_session_studies.study_uid), ''),
                study_date = COALESCE((SELECT st.study_date FROM studies st WHERE st.study_uid = burn_session_studies.study_uid), '')
            WHERE session_id = $s;
            """, tx, ("$s", s.SessionId));
        // At commit, every association of this session carries the name, description and date
        // current at creation, or '' where the study was not found in the store.
        tx.Commit();
    }

    /// <summary>Per-patient report lines of a session.</summary>
    public List<ReportRow> GetReportRows(string sessionId) => Query("""
        SELECT b.session_id, b.copies, b.media, b.image_count, b.byte_size, b.created_at, b.status,
               x.patient_id, x.patient_name, IFNULL(p.birth_date, ''), IFNULL(p.sex, ''), x.study_description,
               IFNULL((SELECT group_concat(DISTINCT modality) FROM series WHERE study_uid = x.study_uid), ''),
               x.study_date, IFNULL(s.study_time, ''), IFNULL(s.source_ae, '')
        FROM burn_sessions b
        JOIN burn_session_studies x ON x.session_id = b.session_id
        LEFT JOIN studies s ON s.study_uid = x.study_uid
        LEFT JOIN patients p ON p.id = s.patient_key
        WHERE b.session_id = $s ORDER BY x.patient_name, x.study_date;
        """, r => new ReportRow(r.GetString(0), r.GetInt32(1), r.GetString(2), r.GetInt32(3), r.GetInt64(4),
            r.GetString(5), r.GetString(6), r.GetString(7), r.GetString(8), r.GetString(9), r.GetString(10),
            r.GetString(11), r.GetString(12), r.GetString(13), r.GetString(14), r.GetString(15)), ("$s", sessionId));

    /// <summary>Frozen patient/study metadata of the studies of all sessions.</summary>
    public List<SessionStudyRow> GetSessionStudies() => Query(
        """
        SELECT session_id, study_uid, patient_id, patient_name, study_description, study_date FROM burn_session_studies
        ORDER BY session_id, patient_name, study_date;
        """, r => new SessionStudyRow(r.GetString(0), r.GetString(1), r.GetString(2), r.GetString(3), r.GetString(4), r.GetString(5)));

    /// <summary>
    /// Overwrites status, message and finished together: a call that omits message clears it, and a
    /// call that omits finished sets the session back to open.
    /// </summary>
    public void SetSessionStatus(string sessionId, string status, string message = "", bool finished = false)
    {
        using var c = Connect();
        Exec(c, "UPDATE burn_sessions SET status = $st, message = $m, finished = $f WHERE session_id = $id;", null,
            ("$st", status), ("$m", message), ("$f", finished ? 1 : 0), ("$id", sessionId));
    }

    /// <summary>
    /// Sets burned only on linked studies that still exist. A study that later receives a new image
    /// is reset to unburned by Upsert.
    /// </summary>
    public void MarkSessionStudiesBurned(string sessionId)
    {
        using var c = Connect();
        Exec(c, "UPDATE studies SET burned = 1 WHERE study_uid IN (SELECT study_uid FROM burn_session_studies WHERE session_id = $id);",
            null, ("$id", sessionId));
    }

    /// <summary>
    /// Returns all sessions, or only unfinished ones when openOnly is set, newest created_at first,
    /// with session_id descending breaking ties.
    /// </summary>
    public List<BurnSessionRow> GetSessions(bool openOnly = false) => Query(
        "SELECT session_id, created_at, copies, media, status, message, image_count, byte_size, single_patient, finished " +
        "FROM burn_sessions " + (openOnly ? "WHERE finished = 0 " : "") + "ORDER BY created_at DESC, session_id DESC;",
        r => new BurnSessionRow
        {
            SessionId = r.GetString(0),
            CreatedAt = r.GetString(1),
            Copies = r.GetInt32(2),
            Media = r.GetString(3),
            Status = r.GetString(4),
            Message = r.GetString(5),
            ImageCount = r.GetInt32(6),
            ByteSize = r.GetInt64(7),
            SinglePatient = r.GetInt32(8) != 0,
            Finished = r.GetInt32(9) != 0,
        });

    // --- backup -------------------------------------------------------------

    /// <summary>A consistent copy of the database (VACUUM INTO), replacing any existing target file.</summary>
    public void SnapshotTo(string targetFile)
    {
        // SQLite's VACUUM INTO will not write into an existing non-empty file, so any old target
        // is deleted first and its folder is created.
        if (File.Exists(targetFile)) File.Delete(targetFile);
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(targetFile))!);
        using var c = Connect();
        // The target path is bound as a parameter, and VACUUM INTO writes a compacted,
        // transactionally consistent copy while this database stays in use.
        Exec(c, "VACUUM INTO $f;", null, ("$f", targetFile));
    }
}
