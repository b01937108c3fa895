/*
 * Sets up the native SQLite provider when the assembly loads, and holds the database schema as an
 * ordered list of SQL migration steps with a version number. The entry at index 0 is version 1 and
 * the entry at index 1 is version 2, so Version equals the number of steps. The tables form the
 * chain patients → studies → series → images, with burn sessions and the studies they contain kept
 * beside that chain.
 */
using Microsoft.Data.Sqlite;

namespace DcmBurner.Data;

/// <summary>
/// Initialisation: the SQLite library picks the build for the platform by itself.
/// Runs on the first use of a type of this assembly, so a reference to the data assembly is enough.
/// </summary>
internal static class SqliteInit
{
    /// <summary>
    /// The runtime calls a module initializer once, before any other code in this assembly touches
    /// a type or member, so provider registration always comes before the first connection; the
    /// language requires the method to be static, parameterless and return void.
    /// </summary>
    [System.Runtime.CompilerServices.ModuleInitializer]
    internal static void Init() => SQLitePCL.Batteries_V2.Init();
}

/// <summary>
/// The SQLite schema. Migrations are in the array <see cref="Steps"/>, one step per version.
/// New steps are added at the end; a step already made must not change,
/// as it has already run on someone's database.
/// </summary>
internal static class Schema
{
    /// <summary>
    /// It equals the count of Steps, here 2 for the two entries below; a database at version 1
    /// still lacks only the second entry.
    /// </summary>
    public const int Version = 2;

    /// <summary>
    /// Each entry holds several semicolon-separated statements, so it must be executed as a batch.
    /// SQLite applies the ON DELETE CASCADE chains, such as patient to studies to series to images,
    /// only while foreign key enforcement is on for the connection. burn_session_studies.study_uid
    /// has no foreign key, so log rows can outlive their study. Step 2 adds NOT NULL columns, which
    /// SQLite allows in ALTER TABLE only with a non-null default. It then backfills them from
    /// studies and patients. COALESCE turns a missing match into '', so a row whose study was
    /// deleted gets patient_name = ''.
    /// </summary>
    public static readonly string[] Steps =
    [
        // 1: the initial schema
        """
        CREATE TABLE patients (
            id           INTEGER PRIMARY KEY,
            patient_id   TEXT NOT NULL UNIQUE,
            name         TEXT NOT NULL DEFAULT '',
            birth_date   TEXT NOT NULL DEFAULT '',
            sex          TEXT NOT NULL DEFAULT ''
        );

        CREATE TABLE studies (
            study_uid           TEXT PRIMARY KEY,
            patient_key         INTEGER NOT NULL REFERENCES patients(id) ON DELETE CASCADE,
            study_id            TEXT NOT NULL DEFAULT '',
            study_date          TEXT NOT NULL DEFAULT '',
            study_time          TEXT NOT NULL DEFAULT '',
            description         TEXT NOT NULL DEFAULT '',
            accession_number    TEXT NOT NULL DEFAULT '',
            referring_physician TEXT NOT NULL DEFAULT '',
            manufacturer        TEXT NOT NULL DEFAULT '',
            free_1              TEXT NOT NULL DEFAULT '',
            free_2              TEXT NOT NULL DEFAULT '',
            free_3              TEXT NOT NULL DEFAULT '',
            free_4              TEXT NOT NULL DEFAULT '',
            free_5              TEXT NOT NULL DEFAULT '',
            source_ae           TEXT NOT NULL DEFAULT '',
            received_at         TEXT NOT NULL,
            burned              INTEGER NOT NULL DEFAULT 0
        );
        CREATE INDEX ix_studies_patient ON studies(patient_key);

        CREATE TABLE series (
            series_uid    TEXT PRIMARY KEY,
            study_uid     TEXT NOT NULL REFERENCES studies(study_uid) ON DELETE CASCADE,
            number        INTEGER NOT NULL DEFAULT 0,
            modality      TEXT NOT NULL DEFAULT '',
            description   TEXT NOT NULL DEFAULT ''
        );
        CREATE INDEX ix_series_study ON series(study_uid);

        CREATE TABLE images (
            sop_uid             TEXT PRIMARY KEY,
            series_uid          TEXT NOT NULL REFERENCES series(series_uid) ON DELETE CASCADE,
            instance_number     INTEGER NOT NULL DEFAULT 0,
            sop_class_uid       TEXT NOT NULL DEFAULT '',
            transfer_syntax_uid TEXT NOT NULL DEFAULT '',
            rows                INTEGER NOT NULL DEFAULT 0,
            columns             INTEGER NOT NULL DEFAULT 0,
            frames              INTEGER NOT NULL DEFAULT 1,
            window_center       REAL,
            window_width        REAL,
            file                TEXT NOT NULL,
            file_size           INTEGER NOT NULL DEFAULT 0
        );
        CREATE INDEX ix_images_series ON images(series_uid, instance_number);

        CREATE TABLE burn_sessions (
            session_id     TEXT PRIMARY KEY,
            created_at     TEXT NOT NULL,
            copies         INTEGER NOT NULL DEFAULT 1,
            media          TEXT NOT NULL DEFAULT '',
            status         TEXT NOT NULL DEFAULT 'Wait',
            message        TEXT NOT NULL DEFAULT '',
            image_count    INTEGER NOT NULL DEFAULT 0,
            byte_size      INTEGER NOT NULL DEFAULT 0,
            single_patient INTEGER NOT NULL DEFAULT 1,
            finished       INTEGER NOT NULL DEFAULT 0
        );

        CREATE TABLE burn_session_studies (
            session_id TEXT NOT NULL REFERENCES burn_sessions(session_id) ON DELETE CASCADE,
            study_uid  TEXT NOT NULL,
            patient_id TEXT NOT NULL,
            PRIMARY KEY (session_id, study_uid)
        );
        """,

        // 2: patient/study details, for the log tables
        """
        ALTER TABLE burn_session_studies ADD COLUMN patient_name TEXT NOT NULL DEFAULT '';
        ALTER TABLE burn_session_studies ADD COLUMN study_description TEXT NOT NULL DEFAULT '';
        ALTER TABLE burn_session_studies ADD COLUMN study_date TEXT NOT NULL DEFAULT '';
        UPDATE burn_session_studies SET
            patient_name = COALESCE((SELECT p.name FROM studies st JOIN patients p ON p.id = st.patient_key WHERE st.study_uid = burn_session_studies.study_uid), ''),
            study_description = COALESCE((SELECT st.description FROM studies st WHERE st.study_uid = burn_session_studies.study_uid), ''),
            study_date = COALESCE((SELECT st.study_date FROM studies st WHERE st.study_uid = burn_session_studies.study_uid), '');
        """
    ];
}
