using Dapper;
using Microsoft.Data.Sqlite;
using Newtonsoft.Json;
using Primavera;

namespace Da
{
    /// <summary>
    /// The parse cache: XerParser outputs stored as JSON in a SQLite file, by cache id.
    /// </summary>
    public static class Database
    {
        private static SqliteConnection open(Types.DatabaseMetadata databaseMetadata)
        {
            var connection = new SqliteConnection(databaseMetadata.connectionString);
            connection.Open();
            connection.Execute("CREATE TABLE IF NOT EXISTS ParsedSchedule (cacheId TEXT PRIMARY KEY, parseOptions INTEGER NOT NULL, output TEXT NOT NULL)");
            return connection;
        }

        /// <summary>The cached output for cacheId, or null when there is none.</summary>
        public static XerParser.Output getCachedParsedSchedule(Types.DatabaseMetadata databaseMetadata, string cacheId)
        {
            using var connection = open(databaseMetadata);
            var json = connection.QuerySingleOrDefault<string>("SELECT output FROM ParsedSchedule WHERE cacheId = @cacheId", new { cacheId });
            return json == null ? null : JsonConvert.DeserializeObject<XerParser.Output>(json);
        }

        /// <summary>
        /// Writes, in one transaction, each output whose cache id is not stored with the same
        /// parseOptions; the others are left alone.
        /// </summary>
        public static void cacheParsedSchedulesIfNeeded(Types.DatabaseMetadata databaseMetadata, (XerParser.Output, string)[] outputs)
        {
            using var connection = open(databaseMetadata);
            using var transaction = connection.BeginTransaction();
            foreach (var (output, cacheId) in outputs)
            {
                var storedParseOptions = connection.QuerySingleOrDefault<long?>(
                    "SELECT parseOptions FROM ParsedSchedule WHERE cacheId = @cacheId", new { cacheId }, transaction);
                if (storedParseOptions == output.parseOptions)
                {
                    continue;
                }
                connection.Execute(
                    "INSERT OR REPLACE INTO ParsedSchedule (cacheId, parseOptions, output) VALUES (@cacheId, @parseOptions, @output)",
                    new { cacheId, output.parseOptions, output = JsonConvert.SerializeObject(output) },
                    transaction);
            }
            transaction.Commit();
        }
    }
}
