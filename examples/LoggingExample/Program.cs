/*
 * Loads the writer group from Example.config beside the executable, writes a run header and
 * entries, then closes the group with a final message. The viewers are then loaded from the same
 * file.
 */
using System;
using System.IO;
using System.Windows.Forms;
using Evmelix.Logging;

namespace LoggingExample
{
    /// <summary>
    /// Writes a few entries to the loggers of Example.config and shows them: one log in
    /// SingleLogViewerForm, or every log in MultiLogViewerPanel when given an argument.
    /// </summary>
    static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            string config = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Example.config");

            ILogWriterGroup writers = LogWriterManager.LoadLoggers(config);
            writers.WriteHeader("Example run " + DateTime.Now);
            writers.Message("Written to every logger of the group.");
            writers.Warning("A warning with {0} argument.", 1);
            LogWriterManager.WriteLog(LogLevel.Error, "An error through the manager.");
            writers.Close("End of the example run.");

            ILogViewerGroup viewers = LogViewerManager.LoadViewers(config);
            // Visual styles are enabled before any form is created, as WinForms requires.
            Application.EnableVisualStyles();
            // Only the argument count matters: any argument, whatever its value, selects the panel
            // view.
            if (args.Length == 0)
            {
                Application.Run(new SingleLogViewerForm(viewers["ExampleBasic"]));
            }
            else
            {
                Form form = new Form { Text = "Logs", Width = 640, Height = 480 };
                // Docking to Fill makes the panel resize with the form.
                form.Controls.Add(new MultiLogViewerPanel(viewers, "ExampleLog4Net", DateTime.Today) { Dock = DockStyle.Fill });
                Application.Run(form);
            }
        }
    }
}
