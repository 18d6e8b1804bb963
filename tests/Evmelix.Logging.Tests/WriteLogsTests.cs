/*
 * These tests load basic text loggers from the entries LogFolders.WriteConfig makes, write through
 * the group, a single writer or the static LogWriterManager.WriteLog, and close them. Then they
 * read the file back. They check header and footer framing, date-spawned names, default access,
 * when a message is formatted, and what the manager holds after a close. The last test checks the
 * exceptions for names that give no writer.
 */
using System;
using System.IO;
using System.Linq;
using Evmelix.Logging;
using Xunit;

namespace Evmelix.Tests
{
    public class WriteLogsTests
    {
        private const string BASIC = "Evmelix.Logging.BasicLoggers.TextFileLogger";

        [Fact]
        public void LoadLoggersFromAConfigFileWritesTheBasicTextFile()
        {
            // After CloseLogger writes the footer, the manager no longer holds the logger, as the
            // last assert shows.
            ILogWriterGroup group = LogWriterManager.LoadLoggers(LogFolders.WriteConfig(LogFolders.Logger("Basic", "write", BASIC)));
            group.WriteHeader("Header");
            group.Message("Message {0}", 1);
            group.Warning("Warning");
            group.Error("Error");
            group.CloseLogger("Footer");

            // Header and footer each sit between two lines of 80 '='.
            string line = new string('=', 80);
            // "Log Closed." is written after the footer, so closing adds the last line.
            Assert.Equal(new[] { line, "Header", line, "MESSAGE: Message 1", "WARNING: Warning", "ERROR: Error", line, "Footer", line, "MESSAGE: Log Closed." },
                File.ReadAllLines(Path.Combine(LogFolders.LogFolder("write"), "Basic.LOG")));
            Assert.Throws<LoggerNotLoadedException>(() => LogWriterManager.GetLogger("Basic"));
        }

        [Fact]
        public void DateSpawnPutsTheDayInTheFileNameOrTheFolder()
        {
            ILogWriterGroup group = LogWriterManager.LoadLoggers(LogFolders.WriteConfig(
                LogFolders.Logger("ByFile", "spawn", BASIC, "datespawn='File'"),
                LogFolders.Logger("ByDirectory", "spawn", BASIC, "datespawn='Directory'")));
            group.Close();

            // The day goes into the name as year-month-day.
            string day = DateTime.Today.ToString("yyyy-MM-dd");
            // datespawn File puts the day between the name and .LOG.
            Assert.True(File.Exists(Path.Combine(LogFolders.LogFolder("spawn"), "ByFile." + day + ".LOG")));
            // datespawn Directory keeps the plain name inside a folder named for the day.
            Assert.True(File.Exists(Path.Combine(LogFolders.LogFolder("spawn"), day, "ByDirectory.LOG")));
        }

        [Fact]
        public void WriteLogReachesOnlyDefaultAccessWriters()
        {
            ILogWriterGroup group = LogWriterManager.LoadLoggers(LogFolders.WriteConfig(
                LogFolders.Logger("Shared", "access", BASIC),
                LogFolders.Logger("Private", "access", BASIC, "defaultaccess='false'")));
            // WriteLog takes no logger name and reaches every loaded writer unless its entry sets
            // defaultaccess='false'.
            LogWriterManager.WriteLog(LogLevel.Warning, "To all {0}", 2);
            group.Close();

            Assert.Contains("WARNING: To all 2", File.ReadAllLines(Path.Combine(LogFolders.LogFolder("access"), "Shared.LOG")));
            Assert.DoesNotContain("WARNING: To all 2", File.ReadAllLines(Path.Combine(LogFolders.LogFolder("access"), "Private.LOG")));
        }

        [Fact]
        public void WritersFormatOnlyWhenGivenArgumentsAndWriteOnlyWhenTheConditionHolds()
        {
            ILogWriterGroup group = LogWriterManager.LoadLoggers(LogFolders.WriteConfig(LogFolders.Logger("Format", "format", BASIC)));
            ILogWriter writer = group["Format"];
            // With no arguments the text is not formatted, so its braces are written as they
            // stand.
            writer.Message("Braces {kept}");
            writer.Warning("Formatted {0}", "value");
            // With a false condition nothing is written, and the next line in the file comes from
            // the true call.
            writer.Error(false, "Not written");
            writer.Error(true, "Written {0}", 3);
            writer.Write(LogLevel.Message, "Level chosen {0}", 4);
            // The group formats whenever an array is passed, even an empty one, so "{kept}" throws
            // a FormatException here.
            Assert.Throws<FormatException>(() => group.Message("Group braces {kept}", new object[0]));
            group.Close();

            // Take(4) leaves out the lines the close adds after these four.
            Assert.Equal(new[] { "MESSAGE: Braces {kept}", "WARNING: Formatted value", "ERROR: Written 3", "MESSAGE: Level chosen 4" },
                File.ReadAllLines(Path.Combine(LogFolders.LogFolder("format"), "Format.LOG")).Take(4));
        }

        [Fact]
        public void CloseLoggersDropsTheWritersSoALaterLoadBuildsFreshOnes()
        {
            string config = LogFolders.WriteConfig(LogFolders.Logger("Reload", "reload", BASIC));
            LogWriterManager.LoadLoggers(config);
            LogWriterManager.CloseLoggers();
            // After CloseLoggers the name is unknown to the manager until it is loaded again.
            Assert.Throws<LoggerNotLoadedException>(() => LogWriterManager.GetLogger("Reload"));

            ILogWriterGroup group = LogWriterManager.LoadLoggers(config);
            group.Message("After reload");
            group.Close();
            // A logger loaded again from the same config appends to the same file.
            Assert.Contains("MESSAGE: After reload", File.ReadAllLines(Path.Combine(LogFolders.LogFolder("reload"), "Reload.LOG")));
        }

        [Fact]
        public void UnknownNamesAndViewerOnlyEntriesGiveNoWriter()
        {
            // A vieweronly entry makes no writer, so the group is empty.
            ILogWriterGroup group = LogWriterManager.LoadLoggers(LogFolders.WriteConfig(LogFolders.Logger("ViewOnly", "unknown", BASIC, "vieweronly='true'")));

            Assert.Empty(group.GetLoggers());
            // The group throws LoggerNotFoundException for a name it lacks, while GetLogger throws
            // LoggerNotLoadedException.
            Assert.Throws<LoggerNotFoundException>(() => group["ViewOnly"]);
            Assert.Throws<LoggerNotLoadedException>(() => LogWriterManager.GetLogger("ViewOnly"));
            // Asking by name for a logger with no entry fails at load time.
            Assert.Throws<LoggerNotFoundException>(() => LogWriterManager.LoadLoggers(new[] { "NotConfigured" }));
        }
    }
}
