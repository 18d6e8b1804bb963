using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Ionic.Zip;

namespace Evmelix.Update
{
    /// <summary>
    /// A progress window for one job: DoWork runs on a worker thread once the window shows, the
    /// window reports a heading, the current task, the steps done and the time elapsed, and when
    /// DoWork returns WorkCompleted runs and the window closes. Silent windows show no message
    /// boxes; the log still gets everything.
    /// </summary>
    public abstract class ProgressBase : Form
    {
        public delegate void delegateVoid();

        /// <summary>
        /// Which script of a support script entry to compile: its own, or one of its events.
        /// </summary>
        protected enum ScriptNameType
        {
            ScriptName,
            PreEventName,
            PostEventName
        }

        /// <summary>
        /// 0 when the job succeeded; it stays 1 until DoWork says otherwise.
        /// </summary>
        protected internal int m_result = 1;
        protected bool m_debugging = Debugger.IsAttached;
        protected string LogName { get; set; }

        private readonly bool m_silent;
        private readonly Stopwatch m_elapsed = new Stopwatch();
        private Label headingLabel;
        private Label taskLabel;
        private ProgressBar progressBar;
        private Label elapsedLabel;
        private System.Windows.Forms.Timer elapsedTimer;

        protected ProgressBase(bool silent)
        {
            m_silent = silent;
            InitializeComponent();
        }

        protected abstract void DoWork();
        protected abstract void WorkCompleted();

        /// <summary>
        /// A script's schema range from the package settings; null when it has none.
        /// </summary>
        protected virtual ScriptItem GetScriptSettingsFromXml(string scriptName, string scriptZip)
        {
            return null;
        }

        /// <summary>
        /// A support script's settings by id; null when there is no such support script.
        /// </summary>
        protected virtual ScriptItem GetScriptSettingsFromXml(int supportScript, string scriptZip)
        {
            return null;
        }

        #region Running

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            TimerEnabled(true);
            Thread worker = new Thread(RunWork) { IsBackground = true };
            // Dialogs such as SelectConfiguration are shown from the worker.
            worker.SetApartmentState(ApartmentState.STA);
            worker.Start();
        }

        private void RunWork()
        {
            try
            {
                DoWork();
            }
            catch (Exception ex)
            {
                TimerEnabled(false);
                m_result = 1;
                ErrorAndLog(ex, LogName);
            }
            BeginInvoke(new delegateVoid(delegate
            {
                TimerEnabled(false);
                WorkCompleted();
                Close();
            }));
        }

        private void OnUi(delegateVoid action)
        {
            if (InvokeRequired)
                Invoke(action);
            else
                action();
        }

        #endregion

        #region Scripts

        /// <summary>
        /// Every .sql file of the embedded zip, in the order of their names, split into its
        /// batches; each carries the schema range that GetScriptSettingsFromXml gives it.
        /// </summary>
        protected ScriptItem[] CompileScripts(string scriptZip)
        {
            List<ScriptItem> scripts = new List<ScriptItem>();
            using (ZipFile zip = Zipping.OpenMem(scriptZip))
            {
                foreach (string name in zip.EntryFileNames
                    .Where(n => n.EndsWith(".sql", StringComparison.OrdinalIgnoreCase))
                    .OrderBy(n => n, StringComparer.OrdinalIgnoreCase))
                {
                    ScriptItem settings = GetScriptSettingsFromXml(name, scriptZip);
                    ScriptItem script = new ScriptItem(name, ReadEntry(zip, name), scriptZip,
                        settings == null ? 0 : settings.SchemaMin, settings == null ? 0 : settings.SchemaMax);
                    scripts.AddRange(Data.PrepareScript(script, script.Name));
                }
            }
            return scripts.ToArray();
        }

        protected ScriptItem[] CompileScripts(string scriptZip, int supportScript)
        {
            return CompileScripts(scriptZip, supportScript, ScriptNameType.ScriptName);
        }

        /// <summary>
        /// The support script's own script, or one of its event scripts, split into its batches.
        /// Null when the support script or the zip entry does not exist; a support script without
        /// a script comes back alone and unsplit, so that only its events fire.
        /// </summary>
        protected ScriptItem[] CompileScripts(string scriptZip, int supportScript, ScriptNameType scriptNameType)
        {
            ScriptItem settings = GetScriptSettingsFromXml(supportScript, scriptZip);
            if (settings == null)
                return null;

            string entry = scriptNameType == ScriptNameType.PreEventName ? settings.PreEvent
                : scriptNameType == ScriptNameType.PostEventName ? settings.PostEvent
                : settings.Script;
            if (string.IsNullOrEmpty(entry))
                return new ScriptItem[] { settings };

            using (ZipFile zip = Zipping.OpenMem(scriptZip))
            {
                if (!zip.ContainsEntry(entry))
                    return null;
                settings.Script = ReadEntry(zip, entry);
            }
            return Data.PrepareScript(settings, settings.Name);
        }

        private static string ReadEntry(ZipFile zip, string entry)
        {
            using (StreamReader reader = new StreamReader(Zipping.ExtractMem(zip, entry, "")))
            {
                return reader.ReadToEnd();
            }
        }

        /// <summary>
        /// Runs each batch whose schema range holds the schema version (a SchemaMin or SchemaMax
        /// of 0 sets no bound; both bounds are inclusive), and counts a step for every batch, run
        /// or not.
        /// </summary>
        protected void ExecuteScripts(SQL conn, ScriptItem[] scripts, int schemaVersion, string progressTitle)
        {
            foreach (ScriptItem script in scripts)
            {
                if ((script.SchemaMin == 0 || schemaVersion >= script.SchemaMin) &&
                    (script.SchemaMax == 0 || schemaVersion <= script.SchemaMax))
                {
                    UpdateCurrentTask(progressTitle + script.ProgressMessage);
                    Func.LogWriteRaw("    " + script.ProgressMessage.Replace(Environment.NewLine, " - "), LogName);
                    conn.ExecuteNonQuery(script.Script);
                }
                UpdateProgress();
            }
        }

        protected void ExecuteScripts(SQL conn, ScriptItem[] scripts, string progressTitle)
        {
            ExecuteScripts(conn, scripts, 0, progressTitle);
        }

        /// <summary>
        /// Extracts the embedded zip's files with that extension (any case) into the temp folder
        /// and returns their paths; the caller deletes them.
        /// </summary>
        protected string[] ExtractFilesByExtension(string scriptZip, string extension)
        {
            List<string> files = new List<string>();
            using (ZipFile zip = Zipping.OpenMem(scriptZip))
            {
                foreach (ZipEntry entry in zip)
                {
                    if (!entry.IsDirectory && entry.FileName.EndsWith(extension, StringComparison.OrdinalIgnoreCase))
                    {
                        string file = Path.Combine(Path.GetTempPath(), Path.GetFileName(entry.FileName));
                        using (FileStream stream = File.Create(file))
                        {
                            entry.Extract(stream);
                        }
                        files.Add(file);
                    }
                }
            }
            return files.ToArray();
        }

        /// <summary>
        /// The servers of this machine's configurations, each once.
        /// </summary>
        protected List<string> GetConfigurationServers()
        {
            List<string> servers = new List<string>();
            foreach (Configuration configuration in Data.GetConfigurations())
            {
                if (!servers.Exists(server => string.Compare(server, configuration.Server, true) == 0))
                    servers.Add(configuration.Server);
            }
            return servers;
        }

        /// <summary>
        /// Releases what closed connections and commands of this process still hold, so that no
        /// stale session keeps the database busy.
        /// </summary>
        protected void FreeupConnectionResources(SQL conn)
        {
            SqlConnection.ClearPool(conn.connection);
            GC.Collect();
            GC.WaitForPendingFinalizers();
        }

        #endregion

        #region Progress

        protected void UpdateCurrentTask(string task)
        {
            OnUi(delegate { taskLabel.Text = task; });
        }

        protected void UpdateCurrentTaskHeading(string heading)
        {
            OnUi(delegate { headingLabel.Text = heading; });
        }

        protected void SetProgressSteps(int steps)
        {
            OnUi(delegate
            {
                progressBar.Value = 0;
                progressBar.Maximum = Math.Max(steps, 0);
            });
        }

        protected void SetProgressStepsAddAdditional(int steps)
        {
            OnUi(delegate { progressBar.Maximum = Math.Max(progressBar.Maximum + steps, 0); });
        }

        protected void UpdateProgress()
        {
            UpdateProgress(1);
        }

        protected void UpdateProgress(int steps)
        {
            OnUi(delegate { progressBar.Value = Math.Min(progressBar.Value + steps, progressBar.Maximum); });
        }

        protected void UpdateProgressPosition(int position)
        {
            OnUi(delegate { progressBar.Value = Math.Max(Math.Min(position, progressBar.Maximum), 0); });
        }

        protected void TimerEnabled(bool enabled)
        {
            if (enabled)
                m_elapsed.Start();
            else
                m_elapsed.Stop();
            OnUi(delegate
            {
                elapsedTimer.Enabled = enabled;
                elapsedLabel.Text = "Time elapsed: " + TimeElapsed;
            });
        }

        /// <summary>
        /// hh:mm:ss since the window showed, without the time after TimerEnabled(false).
        /// </summary>
        protected string TimeElapsed
        {
            get { return m_elapsed.Elapsed.ToString(@"hh\:mm\:ss"); }
        }

        #endregion

        #region Messages

        protected void ErrorAndLog(Exception ex, string logName)
        {
            if (m_silent)
                Func.LogWrite(Func.LogGetErrorText(ex.Message, ex), true, Func.LoggingLevel.Error, logName);
            else
                OnUi(delegate { Func.ErrorAndLog(this, Text, ex.Message, ex, true, logName); });
        }

        protected void InfoBox(string text)
        {
            InfoBox(text, "");
        }

        protected void InfoBox(string text, string captionSuffix)
        {
            if (!m_silent)
                OnUi(delegate { Func.InfoBox(this, Text + captionSuffix, text); });
        }

        protected void WarningBox(string text)
        {
            WarningBox(text, "");
        }

        protected void WarningBox(string text, string captionSuffix)
        {
            if (!m_silent)
                OnUi(delegate { Func.WarningBox(this, Text + captionSuffix, text); });
        }

        #endregion

        private void InitializeComponent()
        {
            this.headingLabel = new Label();
            this.taskLabel = new Label();
            this.progressBar = new ProgressBar();
            this.elapsedLabel = new Label();
            this.elapsedTimer = new System.Windows.Forms.Timer();
            this.SuspendLayout();
            // 
            // headingLabel
            // 
            this.headingLabel.Font = new Font(this.Font, FontStyle.Bold);
            this.headingLabel.Location = new Point(12, 9);
            this.headingLabel.Size = new Size(370, 18);
            this.headingLabel.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            // 
            // taskLabel
            // 
            this.taskLabel.Location = new Point(12, 30);
            this.taskLabel.Size = new Size(370, 58);
            this.taskLabel.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            // 
            // progressBar
            // 
            this.progressBar.Location = new Point(12, 94);
            this.progressBar.Size = new Size(370, 20);
            this.progressBar.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            // 
            // elapsedLabel
            // 
            this.elapsedLabel.Location = new Point(12, 124);
            this.elapsedLabel.Size = new Size(370, 18);
            this.elapsedLabel.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            // 
            // elapsedTimer
            // 
            this.elapsedTimer.Interval = 1000;
            this.elapsedTimer.Tick += delegate { elapsedLabel.Text = "Time elapsed: " + TimeElapsed; };
            // 
            // ProgressBase
            // 
            this.ClientSize = new Size(394, 154);
            this.Controls.Add(this.headingLabel);
            this.Controls.Add(this.taskLabel);
            this.Controls.Add(this.progressBar);
            this.Controls.Add(this.elapsedLabel);
            this.ControlBox = false;
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.ResumeLayout(false);
        }
    }
}
