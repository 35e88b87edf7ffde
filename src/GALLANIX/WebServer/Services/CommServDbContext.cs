using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Configuration;

namespace GALLANIX.WebServer.Services
{
    /// <summary>
    /// Base of the database contexts. The central management database can't be had here, so they
    /// run on SQLite through the CommServ connection string; the schema is applied on first use.
    /// </summary>
    public abstract class CommServDbContext
    {
        private static readonly ConcurrentDictionary<string, bool> prepared = new ConcurrentDictionary<string, bool>();
        private readonly string connectionString;

        protected CommServDbContext(IConfiguration configuration)
        {
            this.connectionString = configuration.GetConnectionString("CommServ");
        }

        /// <summary>
        /// The schema file shipped with the server.
        /// </summary>
        public static string Schema
        {
            get
            {
                using (var reader = new StreamReader(typeof(CommServDbContext).Assembly.GetManifestResourceStream("CommServ.sql")))
                {
                    return reader.ReadToEnd();
                }
            }
        }

        protected SqliteConnection Open()
        {
            var connection = new SqliteConnection(connectionString);
            connection.Open();
            prepared.GetOrAdd(connectionString, _ =>
            {
                using (var command = connection.CreateCommand())
                {
                    command.CommandText = Schema;
                    command.ExecuteNonQuery();
                    return true;
                }
            });
            return connection;
        }

        protected List<object[]> Query(string sql, params (string Name, object Value)[] parameters)
        {
            using (var connection = Open())
            {
                using (var command = Command(connection, sql, parameters))
                {
                    using (var reader = command.ExecuteReader())
                    {
                        var rows = new List<object[]>();
                        while (reader.Read())
                        {
                            var row = new object[reader.FieldCount];
                            reader.GetValues(row);
                            rows.Add(row);
                        }
                        return rows;
                    }
                }
            }
        }

        protected static SqliteCommand Command(SqliteConnection connection, string sql, params (string Name, object Value)[] parameters)
        {
            var command = connection.CreateCommand();
            command.CommandText = sql;
            foreach (var (name, value) in parameters)
            {
                command.Parameters.AddWithValue(name, value ?? DBNull.Value);
            }
            return command;
        }

        /// <summary>
        /// A value of the name/value settings table, or null.
        /// </summary>
        protected string GetSetting(string name)
        {
            return Query("SELECT Value FROM Settings WHERE Name = $name", ("$name", name)).FirstOrDefault()?[0] as string;
        }

        /// <summary>
        /// Ids as one JSON array parameter, for "IN (SELECT value FROM json_each($ids))".
        /// </summary>
        protected static string IdList(IEnumerable<int> ids)
        {
            return "[" + string.Join(",", ids) + "]";
        }
    }
}
