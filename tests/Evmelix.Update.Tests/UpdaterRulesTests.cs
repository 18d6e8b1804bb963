/*
 * Checks the update program's rules: splitting scripts into batches at GO, running compiled schema
 * scripts only inside their version range, parsing the collation and cleanup scripts as SQL Server
 * 2005 T-SQL, listing configurations, writing SQL literals and INSERT statements, reading CSV
 * files, tracing and logging. Each test builds its input, calls the program's static members or a
 * subclass that exposes protected ones, and compares the result. Tests that change shared state
 * put it back in a finally block: settings, the current culture and the Trace listeners. The
 * assembly runs its tests one at a time.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using Evmelix.CSVFile;
using Evmelix.Update;
using Microsoft.SqlServer.TransactSql.ScriptDom;
using Xunit;
using Settings = Evmelix.Update.Registry;

namespace Evmelix.Tests
{
    public class UpdaterRulesTests
    {
        /// <summary>
        /// Folder taken from Updater.Root; the CSV test writes rules.csv here.
        /// </summary>
        private static readonly string Root;

        // Runs before any test of the class, so that TEMP and Mono's registry point at the test
        // run's folders before the program's classes read them.
        static UpdaterRulesTests()
        {
            Root = Updater.Root;
        }

        /// <summary>The schema window's own script handling, reached as a subclass.</summary>
        private class SchemaWindow : ProgressSchema
        {
            public SchemaWindow() : base(true) { }
            /// <summary>
            /// Exposes the protected compile and execute steps so the tests can load scripts from
            /// an embedded zip by name and run them against a chosen schema version.
            /// </summary>
            public ScriptItem[] Compile(string zip) { return CompileScripts(zip); }
            public void Execute(SQL conn, ScriptItem[] scripts, int schemaVersion) { ExecuteScripts(conn, scripts, schemaVersion, ""); }
        }

        [Fact]
        public void PrepareScriptSplitsAtGoAndNamesEachBatch()
        {
            // The input holds a PRINT line, a lower-case GO padded with spaces, two GO lines in a
            // row and a non-ASCII literal. The expected three batches show that GO is matched
            // regardless of case and spacing, that the empty batch between the adjacent GO lines
            // is dropped, and that the PRINT line is removed from the batch.
            string script = string.Join("\n", "PRINT 'Adding tables'", "CREATE TABLE a (x INT)", "  go  ", "GO",
                "CREATE TABLE b (y INT)", "GO", "SELECT N'Café Ω'");
            ScriptItem[] batches = Data.PrepareScript(new ScriptItem(3, "Tables.sql", "", script, "Schema.zip", 1, 2, "tag"), "Updating");

            Assert.Equal(new[] { "CREATE TABLE a (x INT)", "CREATE TABLE b (y INT)", "SELECT N'Café Ω'" }, batches.Select(b => b.Script.Trim()));
            // The first batch's message comes from the PRINT text plus "...". Later batches become
            // "Part 2..." and "Part 3...", and each message is preceded by the caption and a
            // newline.
            Assert.Equal(new[] { "Updating" + Environment.NewLine + "Adding tables...", "Updating" + Environment.NewLine + "Part 2...", "Updating" + Environment.NewLine + "Part 3..." },
                batches.Select(b => b.ProgressMessage));
            // Every batch keeps the id, the schema range and the tag, and its name loses the
            // ".sql" extension.
            Assert.All(batches, b => Assert.Equal(new object[] { 3, "Tables", 1, 2, "tag" }, new object[] { b.Id, b.Name, b.SchemaMin, b.SchemaMax, b.Tag }));
            // A single batch without PRINT gets only the caption and "...", with no newline and no
            // part number.
            Assert.Equal("Single...", Data.PrepareScript(new ScriptItem("One", "SELECT 1"), "Single").Single().ProgressMessage);
        }

        [Fact]
        public void CompiledScriptsRunOnlyInsideTheirSchemaRange()
        {
            using (SchemaWindow window = new SchemaWindow())
            {
                // Expects two scripts, each with 412 as both its minimum and its maximum schema
                // version.
                ScriptItem[] scripts = window.Compile("Schema.Schema.zip");
                Assert.Equal(2, scripts.Length);
                Assert.All(scripts, s => Assert.Equal(new[] { 412, 412 }, new[] { s.SchemaMin, s.SchemaMax }));
                Assert.Equal("01_UpdateHistory" + Environment.NewLine + "Adding the schema update history...", scripts[0].ProgressMessage);

                // Outside the range nothing reaches the connection, which has none to run on.
                SQL unconnected = new SQL(SQL.Database.Previous, "");
                // Versions 411 and 413 fall outside 412–412, so these calls return without
                // touching the connection. At 412 the scripts reach the unconnected SQL object and
                // the call throws.
                window.Execute(unconnected, scripts, 411);
                window.Execute(unconnected, scripts, 413);
                Assert.ThrowsAny<Exception>(() => window.Execute(unconnected, scripts, 412));
            }
        }

        /// <summary>
        /// The collation fix's scripts and the cleanup's delete, with their format slots filled as
        /// their callers fill them, parse as T-SQL of SQL Server 2005, the oldest server the
        /// schema update serves.
        /// </summary>
        [Fact]
        public void TheCollationAndCleanupScriptsParseAsSqlServer2005TSql()
        {
            // Each resource starting with Scripts.Collat is filled with five arguments, and the
            // cleanup delete script with three. string.Format throws FormatException if a script
            // uses a slot past those given, so slot counts are checked too.
            var scripts = EmbeddedData.ResourceListNamesPrefixed("Scripts.Collat", true)
                .Select(name => string.Format(EmbeddedData.ResourceRead(name, false), "EVMELIX", "Latin1_General_CI_AS", 0, int.MinValue, 0))
                .Concat(new[] { string.Format(EmbeddedData.ResourceRead("Scripts.EvmelixSchemaCleanupDeleteObject.sql", true), "IsView", "dbo", "old_view") });
            Assert.All(scripts, script =>
            {
                IList<ParseError> errors;
                // TSql90Parser is ScriptDom's parser for SQL Server 2005 syntax, with quoted
                // identifiers on. It collects errors in the list instead of throwing.
                new TSql90Parser(true).Parse(new StringReader(script), out errors);
                Assert.Empty(errors);
            });
        }

        [Fact]
        public void OnlyThisMachinesConfigurationsAreListedAndServersSplitIntoMachineAndInstance()
        {
            // There are three servers: LOCALHOST with an instance and a trailing space, the
            // machine name in lower case, and another host. Only 01 and 02 are expected, so local
            // names match regardless of case and "elsewhere" is left out.
            Updater.SetSetting(Settings.KeyConfigurations + "01", "Server", @"LOCALHOST\SQLEXPRESS ");
            Updater.SetSetting(Settings.KeyConfigurations + "02", "Server", Environment.MachineName.ToLower());
            Updater.SetSetting(Settings.KeyConfigurations + "03", "Server", "elsewhere");
            try
            {
                var configurations = Data.GetConfigurations();
                Assert.Equal(new[] { "01", "02" }, configurations.Select(c => c.Id).OrderBy(id => id));
                Configuration named = configurations.Single(c => c.Id == "01");
                // The trailing space is dropped and the name is split at the backslash into
                // machine and instance.
                Assert.Equal(new[] { "LOCALHOST", "SQLEXPRESS" }, new[] { named.ServerMachineName, named.ServerInstanceName });
            }
            finally
            {
                // The settings key is removed even if an assertion fails, before the overload that
                // takes server and databases directly is tested.
                Updater.RemoveSetting(Settings.KeyEvmelix);
            }

            // Built from the arguments rather than from settings, this gives one configuration
            // with an empty id and instance. DmsServer repeats the server, and DmsDatabase is the
            // third argument.
            Configuration given = Data.GetConfigurations("server", "EVMELIX", "EVMELIX_DMS").Single();
            Assert.Equal(new[] { "", "server", "", "server", "EVMELIX_DMS" },
                new[] { given.Id, given.ServerMachineName, given.ServerInstanceName, given.DmsServer, given.DmsDatabase });
        }

        [Fact]
        public void ValuesBecomeSqlLiteralsAndRowsInsertStatements()
        {
            // Trailing spaces are trimmed and quotes doubled. With the nullable flag set, "" and 0
            // become NULL. Milliseconds are dropped, 1899-12-30 counts as empty, byte[] becomes
            // hex, and "true" becomes 1.
            Assert.Equal("'O''Neil'", SQLBase.ToSqlString("O'Neil  ", false));
            Assert.Equal("NULL", SQLBase.ToSqlString("", true));
            Assert.Equal("NULL", SQLBase.ToSqlString(0, true));
            Assert.Equal("0", SQLBase.ToSqlString(0, false));
            Assert.Equal("'2012-01-17 08:30:00'", SQLBase.ToSqlString(new DateTime(2012, 1, 17, 8, 30, 0, 250), false));
            Assert.Equal("NULL", SQLBase.ToSqlString(new DateTime(1899, 12, 30), true));
            Assert.Equal("0x4142", SQLBase.ToSqlString("AB", "byte[]", false));
            Assert.Equal("1", SQLBase.ToSqlString("true", "bool", false));
            Assert.Equal("NULL", SQLBase.ToSqlString("not a number", "decimal", true));
            CultureInfo culture = CultureInfo.CurrentCulture;
            // de-DE uses a comma as its decimal separator, so the expected "1.5" and "2.25" show
            // that numbers are written culture-independently.
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                Assert.Equal("INSERT INTO t(a,b) VALUES(1.5,2.25)", "INSERT INTO t(a,b) VALUES(" + SQLBase.ToSqlString(1.5m, "decimal", false) + "," + SQLBase.ToSqlString(2.25f, "float", false) + ")");
            }
            finally
            {
                // Restored so later tests run under the original culture.
                CultureInfo.CurrentCulture = culture;
            }

            DbfToSqlScriptBuilder builder = new DbfToSqlScriptBuilder("cm_drug");
            // With no columns added, ToString returns null rather than an empty statement.
            Assert.Null(builder.ToString());
            // The insert lists the third constructor argument as the column name. The int value is
            // written bare and the string is quoted with its apostrophe doubled.
            builder.AddColumn(new DbfToSqlColumnItem("CODE", false, "code", false, false, "int", false), 7);
            builder.AddColumn(new DbfToSqlColumnItem("NAME", false, "name", false, true, "string", false), "Tea's");
            Assert.Equal("INSERT INTO cm_drug(code,name) VALUES(7,'Tea''s')", builder.ToString());
        }

        [Fact]
        public void TheCsvReaderHandlesQuotesLineBreaksHeadingsAndSkippedLines()
        {
            string file = Path.Combine(Root, "rules.csv");
            // Skipping one line drops "skipped line", leaving the heading row. The rows then cover
            // a quoted comma, doubled quotes, a quoted field spanning a line break, and a row
            // missing its second field.
            File.WriteAllText(file, string.Join("\n", "skipped line", "Name,Note", "\"Smith, J\",\"said \"\"hi\"\"\"", "Plain,\"two", "lines\"", "Short"));

            DataTable table = new EvmelixCSVFileReader(file, ',', '"', 1, true).ParseAllRows();

            Assert.Equal(new[] { "Name", "Note" }, table.Columns.Cast<DataColumn>().Select(c => c.ColumnName));
            Assert.Equal(new object[] { "Smith, J", "said \"hi\"" }, table.Rows[0].ItemArray);
            Assert.Equal(new object[] { "Plain", "two\nlines" }, table.Rows[1].ItemArray);
            // The missing trailing field becomes DBNull.
            Assert.Equal(new object[] { "Short", DBNull.Value }, table.Rows[2].ItemArray);
            Assert.Equal(3, table.Rows.Count);

            File.WriteAllText(file, "Name,Note");
            // A file with only a heading yields a table with no rows.
            Assert.Equal(0, new EvmelixCSVFileReader(file, ',', '"', 0, true).ParseAllRows().Rows.Count);
            File.WriteAllText(file, "Name,Name\nSmith,J");
            // Two columns with the same heading make the DataTable throw DuplicateNameException.
            Assert.Throws<DuplicateNameException>(() => new EvmelixCSVFileReader(file, ',', '"', 0, true).ParseAllRows());
            File.WriteAllText(file, "");
            // An empty file throws an ArgumentException or a subclass of it.
            Assert.ThrowsAny<ArgumentException>(() => new EvmelixCSVFileReader(file, ',', '"', 0, true).ParseAllRows());
        }

        [Fact]
        public void TraceNamesTheMethodThatCalledIt()
        {
            StringWriter written = new StringWriter();
            TextWriterTraceListener listener = new TextWriterTraceListener(written);
            // Trace.Listeners is process-wide, so the listener is removed in finally and later
            // traces don't land in this writer.
            Trace.Listeners.Add(listener);
            try
            {
                Func.Trace("traced");
                listener.Flush();
            }
            finally
            {
                Trace.Listeners.Remove(listener);
            }
            // The output is expected to name the calling method by its full type name, then a
            // colon, then the message.
            Assert.Contains("Evmelix.Tests.UpdaterRulesTests.TraceNamesTheMethodThatCalledIt: traced", written.ToString());
        }

        [Fact]
        public void LogWriteReachesTheNamedLogOrFallsBackToTheFirst()
        {
            // The Guid makes each message unique, so text left over from earlier runs in the log
            // files can't satisfy the checks.
            string named = "Named " + Guid.NewGuid();
            string unknown = "Unknown " + Guid.NewGuid();
            Func.LogWrite(named, false, Func.LoggingLevel.Warning, "EvmelixSupportScript");
            // No log has this name, so the message is expected in EvmelixDatabaseUpdate and not in
            // EvmelixSupportScript.
            Func.LogWrite(unknown, false, Func.LoggingLevel.Info, "NoSuchLog");

            Assert.Contains(named, Updater.LogText("EvmelixSupportScript"));
            Assert.Contains(unknown, Updater.LogText("EvmelixDatabaseUpdate"));
            Assert.DoesNotContain(unknown, Updater.LogText("EvmelixSupportScript"));
        }
    }
}
