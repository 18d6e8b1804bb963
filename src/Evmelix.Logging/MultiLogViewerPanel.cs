/*
 * Lets the user pick one of several log viewers by name, and for dated logs a day, then shows the
 * chosen viewer's portal above its volume links. Viewers are stored by name in m_loggers, which
 * LoadLogInstances copies into the log combo box while hooking each viewer's Reloaded event.
 * Picking a log fills the date box, and picking a date loads that day. Both paths end in
 * Value_Reloaded, which puts the viewer's controls into the split container and makes that viewer
 * current. The Add methods drive the same path by setting the combo box text, so their date check
 * runs after the date list is filled.
 */
namespace Evmelix.Logging
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Drawing;
    using System.IO;
    using System.Windows.Forms;

    public class MultiLogViewerPanel : UserControl
    {
        /// <summary>
        /// The viewer whose controls are shown; Value_Reloaded and the log combo handler set it,
        /// and it stays null after a group Add whose log name is not listed.
        /// </summary>
        private ILogViewer m_CurrentLogger;
        private IContainer components;
        /// <summary>
        /// Viewers keyed by Info.Name; these keys are the items of the log combo box.
        /// </summary>
        private Dictionary<string, ILogViewer> m_loggers = new Dictionary<string, ILogViewer>();
        private Panel panel1;
        private Panel m_body;
        private ComboBox logComboBox;
        private Label label1;
        private Label label2;
        private ComboBox dateComboBox;
        private SplitContainer m_logviewer;

        public MultiLogViewerPanel()
        {
            this.InitializeComponent();
        }

        public MultiLogViewerPanel(ILogViewer logviewer, DateTime? logdate)
        {
            this.InitializeComponent();
            this.Add(logviewer, logdate);
        }

        public MultiLogViewerPanel(ILogViewerGroup loggers, string logname, DateTime? logdate)
        {
            this.InitializeComponent();
            this.Add(loggers, logname, logdate);
        }

        public void Add(ILogViewer logViewer, DateTime? logDate)
        {
            // Dictionary.Add throws ArgumentException if a viewer with this name was already
            // added.
            this.m_loggers.Add(logViewer.Info.Name, logViewer);
            this.LoadLogInstances();
            this.m_CurrentLogger = logViewer;
            // Setting Text to a listed name selects that item, which raises SelectedIndexChanged
            // and runs m_log_SelectedIndexChanged, so the date list checked next is the one that
            // handler just filled.
            this.logComboBox.Text = logViewer.Info.Name;
            // The requested day is used only for a dated log and only if its string is among the
            // items; otherwise the box is disabled and whatever the log handler loaded stays
            // shown.
            if ((m_CurrentLogger.Info.DateSpawn != DateSpawnType.None) && logDate.HasValue &&
                this.dateComboBox.Items.Contains(logDate.Value.ToString("yyyy-MM-dd")))
            {
                this.dateComboBox.Enabled = true;
                this.dateComboBox.Text = logDate.Value.ToString("yyyy-MM-dd");
            }
            else
            {
                this.dateComboBox.Enabled = false;
            }
        }

        public void Add(ILogViewerGroup loggers, string logname, DateTime? logdate)
        {
            foreach (ILogViewer viewer in loggers.Viewers)
            {
                this.m_loggers.Add(viewer.Info.Name, viewer);
            }
            this.LoadLogInstances();
            // Reset before the lookup, so an empty or unlisted name leaves no current log and
            // nothing selected.
            this.m_CurrentLogger = null;
            if (!string.IsNullOrEmpty(logname) && this.logComboBox.Items.Contains(logname))
            {
                this.m_CurrentLogger = loggers[logname];
                this.logComboBox.Text = logname;
                if ((this.m_CurrentLogger.Info.DateSpawn != DateSpawnType.None) && logdate.HasValue &&
                    this.dateComboBox.Items.Contains(logdate.Value.ToString("yyyy-MM-dd")))
                {
                    this.dateComboBox.Enabled = true;
                    this.dateComboBox.Text = logdate.Value.ToString("yyyy-MM-dd");
                }
                else
                {
                    this.dateComboBox.Enabled = false;
                }
            }
        }

        public ILogViewer CurrentLog
        {
            get
            {
                return this.m_CurrentLogger;
            }
        }

        public string LogName
        {
            get
            {
                if (this.m_CurrentLogger != null)
                {
                    return this.m_CurrentLogger.Info.Name;
                }
                return "";
            }
        }

        public string LogDate
        {
            get
            {
                // An undated log has no day, so this returns null rather than the text of the
                // disabled date box.
                if ((this.m_CurrentLogger == null) || (this.m_CurrentLogger.Info.DateSpawn == DateSpawnType.None))
                {
                    return null;
                }
                return this.dateComboBox.Text;
            }
        }

        public string LogText
        {
            get
            {
                // A dated log with no files for any day has a current log but no view loaded.
                if (this.m_CurrentLogger != null && this.m_logviewer.Panel1.Controls.Count > 0)
                {
                    return this.m_logviewer.Panel1.Controls[0].Text;
                }
                return null;
            }
        }

        public string LogFilePath
        {
            get
            {
                DateTime d;
                // If the text does not parse, as with an undated log's empty box, d stays
                // default(DateTime) and that value goes to GetLogPath.
                DateTime.TryParse(this.dateComboBox.Text, out d);
                return this.m_CurrentLogger.Info.GetLogPath(d);
            }
        }

        private void LoadLogInstances()
        {
            // Rebuilt from the whole dictionary each time, so after every Add the list matches
            // m_loggers.
            this.logComboBox.Items.Clear();
            foreach (ILogViewer viewer in this.m_loggers.Values)
            {
                // Removed first, so a viewer listed again by a later Add has one handler.
                viewer.Reloaded -= new EventHandler(this.Value_Reloaded);
                viewer.Reloaded += new EventHandler(this.Value_Reloaded);
                this.logComboBox.Items.Add(viewer.Info.Name);
            }
        }

        private void Value_Reloaded(object sender, EventArgs e)
        {
            // Both halves are cleared so each holds only this viewer's control, which LogText
            // reads at index 0.
            this.m_logviewer.Panel1.Controls.Clear();
            this.m_logviewer.Panel2.Controls.Clear();
            // The sender becomes current, so a reload raised by any hooked viewer takes over the
            // display, not only the selected one.
            ILogViewer viewer = sender as ILogViewer;
            this.m_CurrentLogger = viewer;
            this.m_logviewer.Panel1.Controls.Add(viewer.ViewingPortal);
            this.m_logviewer.Panel2.Controls.Add(viewer.Volumes);
            this.m_logviewer.Panel2Collapsed = viewer.Volumes.Links.Count == 0;
            this.m_logviewer.Refresh();
        }

        private void m_log_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Clearing Text before Items drops the previous log's day before the new list is
            // built.
            this.dateComboBox.Text = "";
            this.dateComboBox.Items.Clear();
            this.m_logviewer.Panel1.Controls.Clear();
            this.m_logviewer.Panel2.Controls.Clear();
            // The combo text works as the dictionary key because the items were copied from
            // m_loggers' names.
            this.m_CurrentLogger = this.m_loggers[(sender as ComboBox).Text];
            if (this.m_CurrentLogger.Info.DateSpawn != DateSpawnType.None)
            {
                this.dateComboBox.Enabled = true;
                string[] oldLogFiles = this.m_CurrentLogger.Info.GetOldLogFiles();
                if (this.m_CurrentLogger.Info.DateSpawn == DateSpawnType.File)
                {
                    foreach (string file in oldLogFiles)
                    {
                        // For a path ending in \Name.Day.LOG, the substring from the last
                        // backslash up to .LOG is \Name.Day, and the part after its first dot is
                        // Day; the search for .LOG matches that exact case.
                        int pos = file.LastIndexOf(@"\");
                        int length = file.IndexOf(".LOG") - pos;
                        string item = file.Substring(pos, length);
                        item = item.Substring(item.IndexOf(".") + 1);
                        if (!this.dateComboBox.Items.Contains(item))
                        {
                            this.dateComboBox.Items.Add(item);
                        }
                    }
                }
                else if (this.m_CurrentLogger.Info.DateSpawn == DateSpawnType.Directory)
                {
                    foreach (string file in oldLogFiles)
                    {
                        // Here the day is the name of the folder holding the file, so
                        // ...\Day\Name.LOG gives Day.
                        string date = Path.GetFileName(Path.GetDirectoryName(file));
                        if (!this.dateComboBox.Items.Contains(date))
                        {
                            this.dateComboBox.Items.Add(date);
                        }
                    }
                }
                if (this.dateComboBox.Items.Count > 0)
                {
                    // Selecting the last listed day fires m_date_SelectedIndexChanged, which loads
                    // it; with no days nothing is loaded.
                    this.dateComboBox.Text = this.dateComboBox.Items[this.dateComboBox.Items.Count - 1].ToString();
                }
            }
            else
            {
                this.dateComboBox.Enabled = false;
                this.m_CurrentLogger.LoadViewerWindow();
                this.Value_Reloaded(this.m_CurrentLogger, null);
            }
        }

        private void m_date_SelectedIndexChanged(object sender, EventArgs e)
        {
            this.m_logviewer.Panel1.Controls.Clear();
            this.m_logviewer.Panel2.Controls.Clear();
            // The item text must parse as a date, since DateTime.Parse throws otherwise.
            this.m_CurrentLogger.LoadViewerWindow(DateTime.Parse(this.dateComboBox.Text));
            this.Value_Reloaded(this.m_CurrentLogger, null);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (this.components != null))
            {
                this.components.Dispose();
            }
            // The viewers outlive the panel, so they must not keep it.
            if (disposing)
            {
                foreach (ILogViewer viewer in this.m_loggers.Values)
                    viewer.Reloaded -= new EventHandler(this.Value_Reloaded);
            }
            base.Dispose(disposing);
        }
        #region Component Designer generated code

        ///<summary> 
        ///Required method for Designer support - do not modify 
        ///the contents of this method with the code editor.
        ///</summary>
        private void InitializeComponent()
        {
            this.panel1 = new System.Windows.Forms.Panel();
            this.label2 = new System.Windows.Forms.Label();
            this.label1 = new System.Windows.Forms.Label();
            this.dateComboBox = new System.Windows.Forms.ComboBox();
            this.logComboBox = new System.Windows.Forms.ComboBox();
            this.m_body = new System.Windows.Forms.Panel();
            this.m_logviewer = new System.Windows.Forms.SplitContainer();
            this.panel1.SuspendLayout();
            this.m_body.SuspendLayout();
            this.m_logviewer.SuspendLayout();
            this.SuspendLayout();
            // 
            // panel1
            // 
            this.panel1.Controls.Add(this.label2);
            this.panel1.Controls.Add(this.label1);
            this.panel1.Controls.Add(this.dateComboBox);
            this.panel1.Controls.Add(this.logComboBox);
            this.panel1.Dock = System.Windows.Forms.DockStyle.Top;
            this.panel1.Location = new System.Drawing.Point(0, 0);
            this.panel1.Name = "panel1";
            this.panel1.Size = new System.Drawing.Size(497, 78);
            this.panel1.TabIndex = 0;
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label2.Location = new System.Drawing.Point(3, 44);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(271, 13);
            this.label2.TabIndex = 2;
            this.label2.Text = "Please choose the date the log was generated";
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label1.Location = new System.Drawing.Point(3, 21);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(167, 13);
            this.label1.TabIndex = 2;
            this.label1.Text = "Please choose a log to view";
            // 
            // dateComboBox
            // 
            this.dateComboBox.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.dateComboBox.FormattingEnabled = true;
            this.dateComboBox.Location = new System.Drawing.Point(280, 41);
            this.dateComboBox.Name = "dateComboBox";
            this.dateComboBox.Size = new System.Drawing.Size(200, 21);
            this.dateComboBox.TabIndex = 1;
            this.dateComboBox.SelectedIndexChanged += new System.EventHandler(this.m_date_SelectedIndexChanged);
            // 
            // logComboBox
            // 
            this.logComboBox.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.logComboBox.FormattingEnabled = true;
            this.logComboBox.Location = new System.Drawing.Point(280, 13);
            this.logComboBox.Name = "logComboBox";
            this.logComboBox.Size = new System.Drawing.Size(200, 21);
            this.logComboBox.TabIndex = 0;
            this.logComboBox.SelectedIndexChanged += new System.EventHandler(this.m_log_SelectedIndexChanged);
            // 
            // m_body
            // 
            this.m_body.Controls.Add(this.m_logviewer);
            this.m_body.Dock = System.Windows.Forms.DockStyle.Fill;
            this.m_body.Location = new System.Drawing.Point(0, 78);
            this.m_body.Name = "m_body";
            this.m_body.Size = new System.Drawing.Size(497, 355);
            this.m_body.TabIndex = 1;
            // 
            // m_logviewer
            // 
            this.m_logviewer.Dock = System.Windows.Forms.DockStyle.Fill;
            this.m_logviewer.Location = new System.Drawing.Point(0, 0);
            this.m_logviewer.Name = "m_logviewer";
            this.m_logviewer.Orientation = System.Windows.Forms.Orientation.Horizontal;
            this.m_logviewer.Panel1.BackColor = System.Drawing.SystemColors.Control;
            this.m_logviewer.Size = new System.Drawing.Size(497, 355);
            this.m_logviewer.SplitterDistance = 326;
            this.m_logviewer.SplitterWidth = 1;
            this.m_logviewer.TabIndex = 0;
            // 
            // MultiLogViewerPanel
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.m_body);
            this.Controls.Add(this.panel1);
            this.Name = "MultiLogViewerPanel";
            this.Size = new System.Drawing.Size(497, 433);
            this.panel1.ResumeLayout(false);
            this.panel1.PerformLayout();
            this.m_body.ResumeLayout(false);
            this.m_logviewer.ResumeLayout(false);
            this.ResumeLayout(false);

        }
        #endregion
    }
}
