/*
 * Wraps one read-only SQLite connection to a session.db file. The connection opens in the
 * constructor and stays open until Dispose. Query runs SQL with optional named parameters and
 * loads the whole result into a DataTable. GetTableNames and GetTableSchema are built on Query.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;

namespace MeltaFen.RimageBridge.SessionData
{
    public sealed class DcmSessionDatabase : IDisposable
    {
        private readonly SQLiteConnection _connection;

        public DcmSessionDatabase(string sessionDbPath)
        {
            var builder = new SQLiteConnectionStringBuilder
            {
                DataSource = sessionDbPath,
                ReadOnly = true,
                FailIfMissing = true
            };
            _connection = new SQLiteConnection(builder.ConnectionString);
            _connection.Open();
        }

        public DataTable Query(string sql, params (string Name, object Value)[] parameters)
        {
            using (var command = new SQLiteCommand(sql, _connection))
            {
                foreach (var (name, value) in parameters)
                {
                    // Names must match the SQL placeholders; for example, ("@id", 5) binds WHERE x
                    // = @id.
                    command.Parameters.AddWithValue(name, value);
                }
                using (var adapter = new SQLiteDataAdapter(command))
                {
                    var table = new DataTable();
                    adapter.Fill(table);
                    return table;
                }
            }
        }

        public List<string> GetTableNames()
        {
            var names = new List<string>();
            // Names come back sorted, which fixes the order session-info prints tables in.
            var table = Query("SELECT name FROM sqlite_master WHERE type='table' ORDER BY name");
            foreach (DataRow row in table.Rows)
            {
                names.Add((string)row["name"]);
            }
            return names;
        }

        public DataTable GetTableSchema(string tableName)
        {
            // The name is embedded as a quoted literal with single quotes doubled, so O'Brien
            // becomes 'O''Brien'.
            return Query("PRAGMA table_info('" + tableName.Replace("'", "''") + "')");
        }

        public void Dispose()
        {
            _connection?.Dispose();
        }
    }
}
