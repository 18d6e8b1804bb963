/*
 * Shows one log viewer: its viewing portal in the top half of a split container and its volume
 * links in the bottom half, which is hidden when there are none. The viewer is set by a
 * constructor, the Log property or SetLog. The last two unhook the old viewer's Reloaded event,
 * then ViewCurrentLog hooks the new one, loads its window for the stored date or with no date, and
 * draws it through Value_Reloaded. Later Reloaded events redraw the panel the same way.
 */
namespace Evmelix.Logging
{
    using System;
    using System.ComponentModel;
    using System.Drawing;
    using System.Windows.Forms;

    public class SingleLogViewerPanel : UserControl
    {
        private ILogViewer m_logger;
        /// <summary>
        /// The day to load; null means LoadViewerWindow is called with no date.
        /// </summary>
        private DateTime? m_logDateTime;
        private IContainer components;
        private Panel m_body;
        private SplitContainer m_logviewer;

        public SingleLogViewerPanel()
        {
            this.InitializeComponent();
        }

        public SingleLogViewerPanel(ILogViewer logviewer, DateTime? logdate)
        {
            this.InitializeComponent();
            this.m_logger = logviewer;
            if (logdate.HasValue)
            {
                // With no date the viewer is drawn as it stands, without any load call.
                this.m_logger.LoadViewerWindow(logdate.Value);
            }
            this.m_logger.Reloaded += new EventHandler(this.Value_Reloaded);
            this.Value_Reloaded(this.m_logger, null);
        }

        public ILogViewer Log
        {
            get
            {
                return this.m_logger;
            }
            set
            {
                // The old viewer's reloads no longer draw here.
                if (this.m_logger != null)
                    this.m_logger.Reloaded -= new EventHandler(this.Value_Reloaded);
                this.m_logger = value;
                // Setting Log clears the date, so the new viewer loads its undated window.
                this.m_logDateTime = null;
                this.ViewCurrentLog();
            }
        }

        public void SetLog(ILogViewer viewer, DateTime? logdate)
        {
            if (this.m_logger != null)
                this.m_logger.Reloaded -= new EventHandler(this.Value_Reloaded);
            this.m_logger = viewer;
            this.m_logDateTime = logdate;
            this.ViewCurrentLog();
        }

        public string LogText
        {
            get
            {
                if (this.m_logger != null)
                {
                    // Index 0 is the viewing portal that Value_Reloaded added to the top half.
                    return this.m_logviewer.Panel1.Controls[0].Text;
                }
                return null;
            }
        }

        private void ViewCurrentLog()
        {
            if (this.m_logger != null)
            {
                this.m_logger.Reloaded += new EventHandler(this.Value_Reloaded);
                if (this.m_logDateTime.HasValue)
                {
                    this.m_logger.LoadViewerWindow(this.m_logDateTime.Value);
                }
                else
                {
                    this.m_logger.LoadViewerWindow();
                }
                this.Value_Reloaded(this.m_logger, null);
            }
        }

        private void Value_Reloaded(object sender, EventArgs e)
        {
            // Both halves are cleared first so each holds only this viewer's one control.
            this.m_logviewer.Panel1.Controls.Clear();
            this.m_logviewer.Panel2.Controls.Clear();
            ILogViewer viewer = sender as ILogViewer;
            this.m_logviewer.Panel1.Controls.Add(viewer.ViewingPortal);
            this.m_logviewer.Panel2.Controls.Add(viewer.Volumes);
            this.m_logviewer.Panel2Collapsed = viewer.Volumes.Links.Count == 0;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (this.components != null))
            {
                this.components.Dispose();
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
            this.m_body = new System.Windows.Forms.Panel();
            this.m_logviewer = new System.Windows.Forms.SplitContainer();
            this.m_body.SuspendLayout();
            this.m_logviewer.SuspendLayout();
            this.SuspendLayout();
            // 
            // m_body
            // 
            this.m_body.Controls.Add(this.m_logviewer);
            this.m_body.Dock = System.Windows.Forms.DockStyle.Fill;
            this.m_body.Location = new System.Drawing.Point(0, 0);
            this.m_body.Name = "m_body";
            this.m_body.Size = new System.Drawing.Size(497, 433);
            this.m_body.TabIndex = 1;
            // 
            // m_logviewer
            // 
            this.m_logviewer.Dock = System.Windows.Forms.DockStyle.Fill;
            this.m_logviewer.Location = new System.Drawing.Point(0, 0);
            this.m_logviewer.Name = "m_logviewer";
            this.m_logviewer.Orientation = System.Windows.Forms.Orientation.Horizontal;
            this.m_logviewer.Panel1.BackColor = System.Drawing.SystemColors.Control;
            this.m_logviewer.Size = new System.Drawing.Size(497, 433);
            this.m_logviewer.SplitterDistance = 397;
            this.m_logviewer.SplitterWidth = 1;
            this.m_logviewer.TabIndex = 0;
            // 
            // SingleLogViewerPanel
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.m_body);
            this.Name = "SingleLogViewerPanel";
            this.Size = new System.Drawing.Size(497, 433);
            this.m_body.ResumeLayout(false);
            this.m_logviewer.ResumeLayout(false);
            this.ResumeLayout(false);

        }
        #endregion
    }
}
