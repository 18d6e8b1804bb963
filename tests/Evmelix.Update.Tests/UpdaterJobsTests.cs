/*
 * These tests run Evmelix.Update.exe in its own Mono process through Updater, which points its
 * folders and Mono's registry at this run. Before each run a test sets the registry values it
 * reads, such as the install folder or a numbered configuration. It then checks the exit code and
 * the text the run added to that job's log. The jobs covered are content update, two support
 * scripts, schema update, cleanup, migration, pre- and post-upgrade with the replication tool, a
 * server that does not answer, and a run with no job.
 */
using System;
using System.IO;
using System.Linq;
using Ionic.Zip;
using Xunit;
using Settings = Evmelix.Update.Registry;

namespace Evmelix.Tests
{
    public class UpdaterJobsTests
    {
        /// <summary>
        /// Builds a zip under Settings.ExecutablePath in which each entry holds "old " plus its
        /// name, and returns the zip's path.
        /// </summary>
        private static string Archive(string relativePath, params string[] entries)
        {
            string file = Path.Combine(Settings.ExecutablePath, relativePath);
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            using (ZipFile zip = new ZipFile())
            {
                foreach (string entry in entries)
                    zip.AddEntry(entry, "old " + entry);
                zip.Save(file);
            }
            return file;
        }

        private static string[] Entries(string file)
        {
            // Names are sorted, so comparisons do not depend on the order inside the zip.
            using (ZipFile zip = ZipFile.Read(file))
                return zip.EntryFileNames.OrderBy(n => n).ToArray();
        }

        [Fact]
        public void ContentUpdateRefreshesTheDocumentArchives()
        {
            // Points InstallDir at the test's install folder before the run reads it.
            Updater.SetSetting(Settings.KeyEvmelix, "InstallDir", Updater.Install);
            try
            {
                // Three archives with entries that the update must keep or remove.
                string cmi = Archive(Path.Combine("CMI", "PhCmi.zip"), "Kept.htm", "Withdrawn.htm");
                string pi = Archive(Path.Combine("PI", "PhPi.zip"), "Withdrawn.htm");
                string images = Archive(Path.Combine("PI", "PhPiImages.zip"), "Withdrawn.svg");
                Tuple<int, string> run = Updater.Run("EvmelixContentUpdate", "/CONTENT", "/SILENT");

                Assert.Equal(0, run.Item1);
                Assert.Contains("Content update successful after", run.Item2);
                // Kept stays, Withdrawn goes, and Example is added; the two PI archives lose their
                // only entry and gain Example.
                Assert.Equal(new[] { "Example.htm", "Kept.htm" }, Entries(cmi));
                Assert.Equal(new[] { "Example.htm" }, Entries(pi));
                Assert.Equal(new[] { "Example.svg" }, Entries(images));
            }
            finally
            {
                // Removed in finally, so the key goes even when an assert fails.
                Updater.RemoveSetting(Settings.KeyEvmelix);
            }

            // Without the key the archives are looked for under the default install folder.
            Tuple<int, string> unset = Updater.Run("EvmelixContentUpdate", "/CONTENT", "/SILENT");
            Assert.Equal(0, unset.Item1);
            // The log's Path line shows the default install folder.
            Assert.Contains(@"Path:              C:\Program Files\Health Communication Network", unset.Item2);
        }

        [Fact]
        public void SupportScriptZeroClearsTheTempFolderItIsGiven()
        {
            string temp = Path.Combine(Updater.Root, "support-temp");
            // One file and one subfolder, so both kinds of entry must be cleared.
            Directory.CreateDirectory(Path.Combine(temp, "folder"));
            File.WriteAllText(Path.Combine(temp, "file.tmp"), "temporary");

            // Waits for the last log line and then stops the run, since it may wait on a message
            // box.
            string log = Updater.RunUntilLogged("EvmelixSupportScript", "Execution time was", temp, "/SUPPORT=0");

            Assert.Contains("Clearing this user's Windows temporary file folder", log);
            Assert.Contains("Execution time was", log);
            // The run was given this folder as TEMP and TMPDIR, and every entry in it must be
            // gone.
            Assert.Empty(Directory.GetFileSystemEntries(temp));
        }

        [Fact]
        public void TheEventOnlySupportScriptResetsThePageSetupAndReportsIt()
        {
            // Script 2 only handles an event, so the test checks its log lines and the registry
            // value it writes.
            string log = Updater.RunUntilLogged("EvmelixSupportScript", "Execution time was", Path.Combine(Updater.Root, "temp"), "/SUPPORT=2");

            Assert.Contains("Executing Support Script 2 \"Reset browser page setup\"", log);
            Assert.Contains("Processing event: ResetIePageSettings", log);
            Assert.Contains("Browser page setup reset to no margins, header or footer, shrink to fit", log);
            // The zoom factor is a DWORD, as the browser reads it.
            Assert.Contains("type=\"int\">100000</value>", File.ReadAllText(Path.Combine(Updater.Home, ".mono", "registry", "CurrentUser", "software", "microsoft", "internet explorer", "zoom", "values.xml")));
        }

        [Fact]
        public void SchemaCleanupAndMigrationWithNoLocalConfigurationUpdateNothing()
        {
            // With no local configuration, each of the three jobs exits 0 and reports that nothing
            // was updated.
            Tuple<int, string> schema = Updater.Run("EvmelixDatabaseUpdate", "/SCHEMA", "/SILENT");
            Assert.Equal(0, schema.Item1);
            Assert.Contains("Beginning database update to schema 413 and suite 4.13.", schema.Item2);
            Assert.Contains("No databases were updated after", schema.Item2);

            Tuple<int, string> cleanup = Updater.Run("EvmelixDatabaseUpdate", "/SCHEMA=EvmelixDbCleanup", "/SILENT");
            Assert.Equal(0, cleanup.Item1);
            Assert.Contains("Database cleanup completed after", cleanup.Item2);

            Tuple<int, string> migration = Updater.Run("EvmelixDatabasePostUpdate", "/MIGRATE", "/MINIMISE", "/SILENT");
            Assert.Equal(0, migration.Item1);
            Assert.Contains("0 database(s) updated successfully after", migration.Item2);
        }

        [Fact]
        public void PreAndPostUpgradeRunTheReplicationToolForALocalConfiguration()
        {
            Directory.CreateDirectory(Path.Combine(Updater.Install, "Common"));
            string tool = Path.Combine(Updater.Install, "Common", "Evmelix.DataReplication.Manager.exe");
            // The stub tool stands in the Common folder, where the job looks for it under
            // InstallDir.
            File.Copy(Path.Combine(RepositoryFolder(), "stubs", "Evmelix.DataReplication.Manager.exe"), tool, true);
            Updater.SetSetting(Settings.KeyEvmelix, "InstallDir", Updater.Install);
            // Configuration 99 gives the jobs a server and database to name.
            Updater.SetSetting(Settings.KeyConfigurations + "99", "Server", "localhost");
            Updater.SetSetting(Settings.KeyConfigurations + "99", "Database", "EVMELIX");
            try
            {
                Tuple<int, string> pre = Updater.Run("EvmelixDatabaseUpdate", "/PREUPGRADE=99", "/SILENT");
                Assert.Equal(0, pre.Item1);
                Assert.Contains("Database Preparation - PrepareForUpgrade - Successful", pre.Item2);
                Assert.Contains("Database Preparation - PreUpgradeSchema - Successful", pre.Item2);

                Tuple<int, string> post = Updater.Run("EvmelixDatabaseUpdate", "/POSTUPGRADE=99", "/SILENT");
                Assert.Equal(0, post.Item1);
                Assert.Contains("Database Preparation - GenerateScripts - Successful", post.Item2);

                // Configuration 42 has no key, so the job exits 1 and logs that it could not open
                // it.
                Tuple<int, string> unknown = Updater.Run("EvmelixDatabaseUpdate", "/PREUPGRADE=42", "/SILENT");
                Assert.Equal(1, unknown.Item1);
                Assert.Contains("Unable to open registry key", unknown.Item2);
            }
            finally
            {
                Updater.RemoveSetting(Settings.KeyEvmelix);
            }
        }

        [Fact]
        public void AJobAgainstAServerThatDoesNotAnswerFailsAndLogsIt()
        {
            // The connection details come from the command line; with no server answering, the job
            // exits 1 and logs both failures.
            Tuple<int, string> run = Updater.Run("EvmelixDatabasePostUpdate", "/MIGRATE", "/SERVER=localhost", "/DATABASE=EVMELIX", "/DMSDATABASE=EVMELIX_DMS", "/SILENT");

            Assert.Equal(1, run.Item1);
            Assert.Contains("Failed connecting to the server.", run.Item2);
            Assert.Contains("Database update failed after", run.Item2);
        }

        [Fact]
        public void ASilentRunWithoutAJobLogsItsUsage()
        {
            // A silent run with no job switch cannot show a window, so it writes its usage to the
            // log and exits 1.
            Tuple<int, string> run = Updater.Run("EvmelixDatabaseUpdate", "/SILENT");

            Assert.Equal(1, run.Item1);
            Assert.Contains("Usage: Evmelix.Update.exe /SCHEMA", run.Item2);
        }

        private static string RepositoryFolder()
        {
            // Starts at the test's own folder and walks up until it finds a folder holding
            // "stubs".
            string folder = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(folder, "stubs")))
                folder = Path.GetDirectoryName(folder.TrimEnd(Path.DirectorySeparatorChar));
            return folder;
        }
    }
}
