using System;
using System.Collections.Generic;
using System.Data.SQLite;
using Newtonsoft.Json.Linq;

namespace Quatezo.Emulator
{
    /// <summary>
    /// The tracked databases, kept in an SQLite file. One table a schema; each is created on first use.
    /// </summary>
    public class ArmadaDatabase : IDisposable
    {
        /// <summary>
        /// Arguments bind to these names by position, so a call may pass at most four; a fifth
        /// would index past the array.
        /// </summary>
        private static readonly String[] _parameterNames = new[] { "@a", "@b", "@c", "@d" };

        private SQLiteConnection _connection;
        /// <summary>
        /// Table names already created on this connection, so the CREATE runs at most once per
        /// name.
        /// </summary>
        private HashSet<String> _tables = new HashSet<String>();

        public ArmadaDatabase(String fileName)
        {
            _connection = new SQLiteConnection("Data Source=" + fileName);
            _connection.Open();
        }

        public void Dispose()
        {
            // Taken so disposal waits for any query or transaction in progress on another thread.
            lock (_connection)
                _connection.Dispose();
        }

        /// <summary>
        /// Runs the SQL with the table's name put where it says %s and the args bound to @a, @b, @c, @d,
        /// and returns the rows, each keyed by column name.
        /// </summary>
        public JArray SqlExec(String table, String sql, params Object[] args)
        {
            lock (_connection)
            {
                // Add returns false for a name already seen, which skips the CREATE.
                if (_tables.Add(table))
                    Execute(String.Format(@"CREATE TABLE IF NOT EXISTS ""{0}"" (db_name TEXT, id TEXT, content TEXT, added TEXT, deleted TEXT DEFAULT '')", table));

                // Every %s in the SQL becomes the table name; the table is always created first,
                // so queries never meet a missing table.
                return Execute(sql.Replace("%s", table), args);
            }
        }

        /// <summary>
        /// Runs the body in one transaction, rolled back if it throws or if commit, asked after it, says no.
        /// </summary>
        public void Transaction(Action body, Func<bool> commit = null)
        {
            // The lock is held for the whole body, so other threads cannot slip statements into
            // this transaction. Monitor locks are reentrant, so the body may call SqlExec on the
            // same thread.
            lock (_connection)
            {
                // Leaving the using block without Commit rolls the transaction back, which covers
                // both a throw from body and a false from commit.
                using (var transaction = _connection.BeginTransaction())
                {
                    body();
                    if (commit == null || commit())
                        transaction.Commit();
                }
            }
        }

        private JArray Execute(String sql, params Object[] args)
        {
            using (var command = new SQLiteCommand(sql, _connection))
            {
                for (int i = 0; i < args.Length; ++i)
                    command.Parameters.AddWithValue(_parameterNames[i], args[i]);

                var rows = new JArray();
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        var row = new JObject();
                        for (int i = 0; i < reader.FieldCount; ++i)
                            row[reader.GetName(i)] = reader.IsDBNull(i) ? JValue.CreateNull() : new JValue(reader.GetValue(i));
                        rows.Add(row);
                    }
                }
                return rows;
            }
        }
    }
}
