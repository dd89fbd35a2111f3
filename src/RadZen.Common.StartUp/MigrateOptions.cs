/*
 * Declares the "migrate" command-line verb, whose five required options name the database and give
 * the type and connection string of both the source and the target.
 */
using CommandLine;

namespace RadZen.Common.StartUp
{
    [Verb("migrate", HelpText = "Copies a database into a database of another type.")]
    public class MigrateOptions
    {
        [Option("db", Required = true, HelpText = "Database to migrate: app.")]
        public string Db { get; set; }

        /// <summary>
        /// The type is taken as plain text; this class does not compare it against the listed
        /// names.
        /// </summary>
        [Option("from-type", Required = true, HelpText = "Source type: litedb, sqlite, npgsql, mysql, sqlserver.")]
        public string FromType { get; set; }

        [Option("from", Required = true, HelpText = "Source connection string.")]
        public string FromConnectionString { get; set; }

        [Option("to-type", Required = true, HelpText = "Target type: litedb, sqlite, npgsql, mysql, sqlserver.")]
        public string ToType { get; set; }

        [Option("to", Required = true, HelpText = "Target connection string.")]
        public string ToConnectionString { get; set; }
    }
}
