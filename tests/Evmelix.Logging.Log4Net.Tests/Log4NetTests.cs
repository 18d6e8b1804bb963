/*
 * These tests build Log4Net-based writers and viewers through LogWriterManager and
 * LogViewerManager, use them, and then check the log files or the viewer controls. Most tests pass
 * LoadLoggers the config that LogFolders.WriteConfig builds from logger entries. Each entry gives
 * a name, a folder, a type and extra attributes. The tests write through the group and dispose it,
 * and only then read the files back. Together they cover each writer's line pattern, the level
 * threshold, rolling against a plain file, loading the same named logger more than once, and the
 * text viewer's display.
 */
using System;
using System.IO;
using System.Windows.Forms;
using Evmelix.Logging;
using Xunit;

namespace Evmelix.Tests
{
    public class Log4NetTests
    {
        /// <summary>
        /// Reads a whole log from the same folder name that the logger's entry was given, so the
        /// path always matches the entry.
        /// </summary>
        private static string[] Lines(string relativePath, string file)
        {
            return File.ReadAllLines(Path.Combine(LogFolders.LogFolder(relativePath), file));
        }

        [Fact]
        public void TheThreeWritersWriteTheirOwnPatterns()
        {
            // All three loggers write to one folder and differ only in type; roll='false' on Text4
            // plays no part in the patterns being checked.
            ILogWriterGroup group = LogWriterManager.LoadLoggers(LogFolders.WriteConfig(
                LogFolders.Logger("Basic4", "patterns", "Evmelix.Logging.Log4Net.BasicTextFileLogger"),
                LogFolders.Logger("Text4", "patterns", "Evmelix.Logging.Log4Net.TextFileLogger", "roll='false'"),
                LogFolders.Logger("Xml4", "patterns", "Evmelix.Logging.Log4Net.XmlFileLogger")));
            group.Warning("Careful");
            group.Dispose();

            // One warning gives three shapes: the basic writer writes the bare message, and the
            // text writer puts "WARN: " first.
            Assert.Equal(new[] { "Careful" }, Lines("patterns", "Basic4.LOG"));
            Assert.Equal(new[] { "WARN: Careful" }, Lines("patterns", "Text4.LOG"));
            // Each message is one LOGMESSAGE element on one line; identity may be empty, hence
            // [^']* where the other attributes need at least one character.
            Assert.Matches("^<LOGMESSAGE datetime='[^']+' identity='[^']*' level='WARN' appdomain='[^']+'>Careful</LOGMESSAGE>$", Lines("patterns", "Xml4.LOG")[0]);
        }

        [Fact]
        public void TheLevelThresholdDropsLowerLevels()
        {
            // Three thresholds receive the same three calls; level='None' should let none of them
            // through.
            ILogWriterGroup group = LogWriterManager.LoadLoggers(LogFolders.WriteConfig(
                LogFolders.Logger("WarningUp", "threshold", "Evmelix.Logging.Log4Net.TextFileLogger", "level='Warning'"),
                LogFolders.Logger("MessageUp", "threshold", "Evmelix.Logging.Log4Net.TextFileLogger", "level='Message'"),
                LogFolders.Logger("Silent", "threshold", "Evmelix.Logging.Log4Net.TextFileLogger", "level='None'")));
            group.Message("Message");
            group.Warning("Warning");
            group.Error("Error");
            group.Dispose();

            // The Message call falls below Warning, so WarningUp gets two of the three lines.
            Assert.Equal(new[] { "WARN: Warning", "ERROR: Error" }, Lines("threshold", "WarningUp.LOG"));
            Assert.Equal(new[] { "INFO: Message", "WARN: Warning", "ERROR: Error" }, Lines("threshold", "MessageUp.LOG"));
            // Passes if the file was never made or is empty; && stops Lines from reading a file
            // that does not exist.
            Assert.False(File.Exists(Path.Combine(LogFolders.LogFolder("threshold"), "Silent.LOG")) && Lines("threshold", "Silent.LOG").Length > 0);
        }

        [Fact]
        public void ARollingLogKeepsItsBackupsAndAPlainOneGrows()
        {
            // Both loggers get the same small maxfilesize, and only Plain turns rolling off.
            ILogWriterGroup group = LogWriterManager.LoadLoggers(LogFolders.WriteConfig(
                LogFolders.Logger("Rolling", "rolling", "Evmelix.Logging.Log4Net.BasicTextFileLogger", "maxfilesize='100'"),
                LogFolders.Logger("Plain", "rolling", "Evmelix.Logging.Log4Net.BasicTextFileLogger", "maxfilesize='100'", "roll='false'")));
            // Forty entries hold far more text than the limit, so the rolling file must roll more
            // than once.
            for (int i = 0; i < 40; i++)
                group.Message("Entry number {0}", i);
            group.Dispose();

            string folder = LogFolders.LogFolder("rolling");
            // A second backup must exist but no third, so backups stop at two.
            Assert.True(File.Exists(Path.Combine(folder, "Rolling.LOG.2")));
            Assert.False(File.Exists(Path.Combine(folder, "Rolling.LOG.3")));
            // The newest entry, number 39, ends the live file after every roll.
            Assert.Equal("Entry number 39", Lines("rolling", "Rolling.LOG")[Lines("rolling", "Rolling.LOG").Length - 1]);
            // Plain ignores the limit and keeps all 40 lines in one file.
            Assert.Equal(40, Lines("rolling", "Plain.LOG").Length);
        }

        [Fact]
        public void LoadingAConfiguredLoggerAgainAddsNoSecondAppender()
        {
            // Read first: it points PUBLIC at the run's folder before the writer is built.
            string file = Path.Combine(LogFolders.LogFolder("appconfig"), "AppConfigured.LOG");
            // Loading the same name twice and then looking it up must give one shared instance.
            LogWriterManager.LoadLoggers(new[] { "AppConfigured" });
            ILogWriter writer = LogWriterManager.LoadLoggers(new[] { "AppConfigured" })["AppConfigured"];
            Assert.Same(writer, LogWriterManager.LoadLogger("AppConfigured"));
            // Closing and loading again builds a new writer; if any load added a second appender,
            // "Once" would be written twice.
            LogWriterManager.CloseLoggers();
            writer = LogWriterManager.LoadLoggers(new[] { "AppConfigured" })["AppConfigured"];
            writer.Message("Once");
            writer.Dispose();

            Assert.Equal(new[] { "INFO: Once" }, File.ReadAllLines(file));
        }

        [Fact]
        public void TheTextFileViewerShowsTheFileReadOnlyOrANotice()
        {
            string folder = LogFolders.LogFolder("viewer");
            // Only Viewed gets a file; Unreadable is left with none, to draw the notice.
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "Viewed.LOG"), "Viewed text");
            ILogViewerGroup viewers = LogViewerManager.LoadViewers(LogFolders.WriteConfig(
                LogFolders.Logger("Viewed", "viewer", "Evmelix.Logging.Log4Net.TextFileLogger"),
                LogFolders.Logger("Unreadable", "viewer", "Evmelix.Logging.Log4Net.TextFileLogger")));

            viewers["Viewed"].LoadViewerWindow();
            // The portal is a RichTextBox, and it is read-only so the viewer cannot change the
            // log.
            RichTextBox text = (RichTextBox)viewers["Viewed"].ViewingPortal;
            Assert.Equal("Viewed text", text.Text);
            Assert.True(text.ReadOnly);

            viewers["Unreadable"].LoadViewerWindow();
            // With no file to read, the portal holds a notice in place of log text.
            Assert.StartsWith("The contents of the log file:", viewers["Unreadable"].ViewingPortal.Text);
            Assert.Contains("could not be accessed.", viewers["Unreadable"].ViewingPortal.Text);
        }
    }
}
