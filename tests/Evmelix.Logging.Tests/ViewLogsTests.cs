/*
 * These tests check the log viewers that LogViewerManager loads. SingleLogViewerForm and
 * SingleLogViewerPanel show a log and its numbered volumes as links. A volume link loads into its
 * own viewer even when the panel shows another one. MultiLogViewerPanel lists the days of dated
 * logs kept either as per-day folders or as per-day file names. Each test writes the log files
 * first, then loads viewers from the entries LogFolders.WriteConfig makes.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Evmelix.Logging;
using Xunit;

namespace Evmelix.Tests
{
    public class ViewLogsTests
    {
        /// <summary>
        /// The basic text logger type, shared by every entry here.
        /// </summary>
        private const string BASIC = "Evmelix.Logging.BasicLoggers.TextFileLogger";

        [Fact]
        public void SingleLogViewerShowsTheLogTextAndLinksItsVolumes()
        {
            string folder = LogFolders.LogFolder("volumes");
            Directory.CreateDirectory(folder);
            // The live log and three numbered volumes, each holding its own file name so any
            // mix-up shows.
            string[] files = new[] { "Volumes.LOG", "Volumes.LOG.1", "Volumes.LOG.2", "Volumes.LOG.3" }.Select(f => Path.Combine(folder, f)).ToArray();
            foreach (string file in files)
                File.WriteAllText(file, "Text of " + Path.GetFileName(file));
            ILogViewerGroup viewers = LogViewerManager.LoadViewers(LogFolders.WriteConfig(
                LogFolders.Logger("Volumes", "volumes", BASIC), LogFolders.Logger("Empty", "volumes", BASIC)));

            using (SingleLogViewerForm form = new SingleLogViewerForm(viewers["Volumes"]))
            using (SingleLogViewerPanel panel = new SingleLogViewerPanel(viewers["Volumes"], DateTime.Today))
            {
                Assert.Equal("Log: Volumes", form.Text);
                Assert.Equal("Text of Volumes.LOG", panel.LogText);
                LinkLabel volumes = viewers["Volumes"].Volumes;
                // Four files give four links, labelled 1 to 4, with the live file first and .3
                // last.
                Assert.Equal("1, 2, 3, 4", volumes.Text);
                // Each link carries its file's path, in the same order as the labels.
                Assert.Equal(files.Select(Path.GetFileName), volumes.Links.Cast<LinkLabel.Link>().Select(l => Path.GetFileName((string)l.LinkData)));
            }

            viewers["Empty"].LoadViewerWindow();
            // A log with no files gets a notice naming it and today's date, day first.
            Assert.Equal("Sorry, no logs were found for Empty on " + DateTime.Today.ToString("dd/MM/yyyy"), viewers["Empty"].Volumes.Text);
            // The viewer group gives null for a name with no entry; the writer group throws for
            // the same case.
            Assert.Null(viewers["Missing"]);
        }

        [Fact]
        public void AVolumeLinkRedrawsOnlyThePanelThatShowsItsViewer()
        {
            string folder = LogFolders.LogFolder("relink");
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "First.LOG"), "First");
            File.WriteAllText(Path.Combine(folder, "First.LOG.1"), "First, volume 2");
            File.WriteAllText(Path.Combine(folder, "Second.LOG"), "Second");
            ILogViewerGroup viewers = LogViewerManager.LoadViewers(LogFolders.WriteConfig(
                LogFolders.Logger("First", "relink", BASIC), LogFolders.Logger("Second", "relink", BASIC)));

            using (SingleLogViewerPanel panel = new SingleLogViewerPanel(viewers["First"], DateTime.Today))
            {
                // The panel now shows Second, and First is left showing nowhere.
                panel.SetLog(viewers["Second"], DateTime.Today);
                // The first viewer, now shown nowhere, still loads the volume clicked.
                LinkLabel volumes = viewers["First"].Volumes;
                // OnLinkClicked is protected, so reflection calls it to click link 1, which is
                // First.LOG.1.
                typeof(LinkLabel).GetMethod("OnLinkClicked", BindingFlags.NonPublic | BindingFlags.Instance)
                    .Invoke(volumes, new object[] { new LinkLabelLinkClickedEventArgs(volumes.Links[1]) });

                Assert.Equal("First, volume 2", viewers["First"].ViewingPortal.Text);
                // The click must not redraw the panel, which still shows Second.
                Assert.Equal("Second", panel.LogText);
            }
        }

        [Fact]
        public void MultiLogViewerListsTheDatesAndLoadsTheChosenOne()
        {
            string fileFolder = LogFolders.LogFolder("multifile");
            string directoryFolder = LogFolders.LogFolder("multidir");
            // Five days, each written below both as a folder and as part of a file name.
            string[] days = { "2024-07-09", "2025-03-01", "2025-11-30", "2026-01-01", "2026-01-02" };
            foreach (string day in days)
            {
                Directory.CreateDirectory(Path.Combine(directoryFolder, day));
                File.WriteAllText(Path.Combine(directoryFolder, day, "ByDirectory.LOG"), "Folder of " + day);
                Directory.CreateDirectory(fileFolder);
                File.WriteAllText(Path.Combine(fileFolder, "ByFile." + day + ".LOG"), "File of " + day);
            }
            // Both dated layouts use the same days; NoFiles points at a folder that nothing
            // creates.
            ILogViewerGroup viewers = LogViewerManager.LoadViewers(LogFolders.WriteConfig(
                LogFolders.Logger("ByDirectory", "multidir", BASIC, "datespawn='Directory'"),
                LogFolders.Logger("ByFile", "multifile", BASIC, "datespawn='File'"),
                LogFolders.Logger("NoFiles", "multinone", BASIC, "datespawn='Directory'")));

            foreach (string name in new[] { "ByDirectory", "ByFile" })
            {
                // The fourth listed day is asked for, and the panel must load that day's text.
                using (MultiLogViewerPanel panel = new MultiLogViewerPanel(viewers, name, new DateTime(2026, 1, 1)))
                {
                    Assert.Equal(name, panel.LogName);
                    Assert.Equal("2026-01-01", panel.LogDate);
                    Assert.EndsWith("of 2026-01-01", panel.LogText);
                    // The shown text must equal the file the panel names, so the path and the text
                    // come from the same day.
                    Assert.Equal(panel.LogText, File.ReadAllText(panel.LogFilePath));
                    // The date list holds every day, in ascending order.
                    Assert.Equal(days, ((ComboBox)panel.Controls.Find("dateComboBox", true)[0]).Items.Cast<string>());
                }
            }

            // A dated log with no files lists no date and shows no text.
            using (MultiLogViewerPanel panel = new MultiLogViewerPanel(viewers, "NoFiles", null))
            {
                Assert.Equal("NoFiles", panel.LogName);
                // With no dated files, there is no date to choose and so no text.
                Assert.Null(panel.LogText);
            }
        }
    }
}
