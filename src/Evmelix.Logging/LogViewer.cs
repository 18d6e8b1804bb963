using System;
using System.Windows.Forms;
using System.Text;

namespace Evmelix.Logging
{
    // Summary:
    //     Represents the base class that can be inherited to make custom log file viewers.
    public abstract class LogViewer : ILogViewer
    {
        private const string VIEWER_BODY = "body";
        public event EventHandler Reloaded;

        public LogViewer(LoggerInfo info)
        {
            m_info = info;
        }

        public LoggerInfo Info
        {
            get
            {
                return this.m_info;
            }
        }

        public void LoadViewerWindow()
        {
            // Opens today's log. The volume list built next is for the same date.
            this.m_viewingportal = this.SetupViewer(this.m_info.GetLogPath(DateTime.Today));
            this.m_viewingportal.Name = LogViewer.VIEWER_BODY;
            this.SetupVolumes(this.m_info, DateTime.Today);
            this.m_volumes.Dock = System.Windows.Forms.DockStyle.Fill;
            this.m_viewingportal.Dock = System.Windows.Forms.DockStyle.Fill;
        }

        public void LoadViewerWindow(DateTime date)
        {
            this.m_viewingportal = this.SetupViewer(this.m_info.GetLogPath(date));
            this.m_viewingportal.Name = LogViewer.VIEWER_BODY;
            this.SetupVolumes(this.m_info, date);
            this.m_volumes.Dock = System.Windows.Forms.DockStyle.Fill;
            this.m_viewingportal.Dock = System.Windows.Forms.DockStyle.Fill;
        }

        // Summary:
        //     Retrieves the control that will show the raw log data. The returned control
        //     is docked to fill the rest of the window.
        public Control ViewingPortal
        {
            get
            {
                // Docking is set again here because a clicked volume replaces the control with a
                // fresh one from SetupViewer.
                this.m_viewingportal.Dock = System.Windows.Forms.DockStyle.Fill;
                return this.m_viewingportal;
            }
        }

        //
        // Summary:
        //     Retrieves the volume control; if there is more than one volume of log files for the
        //     specified date, this will show the available volumes.
        public System.Windows.Forms.LinkLabel Volumes
        {
            get
            {
                this.m_volumes.Dock = System.Windows.Forms.DockStyle.Fill;
                return this.m_volumes;
            }
        }

        //
        // Summary:
        //     Retrieves the information about the viewed logger.
        public LoggerInfo LoggerInfo
        {
            get
            {
                return this.m_info;
            }
        }

    //
    // Summary:
    //     Creates the viewer's control. You should override this and return a control that will show the raw log
    //     data.
        protected abstract Control SetupViewer(String filename);

        private void SetupVolumes(LoggerInfo info, DateTime date)
        {
            this.m_volumes = new LinkLabel();
            string[] oldLogFiles = this.m_info.GetOldLogFiles(date);
            // With no files, the label carries a message instead of numbers. The zero-length
            // LinkArea keeps the message from being clickable.
            if (oldLogFiles.Length == 0)
            {
                this.m_volumes.Text = string.Format("Sorry, no logs were found for {0} on {1}", info.Name, date.ToString("dd/MM/yyyy"));
                this.m_volumes.LinkArea = new LinkArea(0, 0);
            }
            else if (oldLogFiles.Length == 1)
            {
                // A single file is already the one being viewed, so there is nothing to pick.
                this.m_volumes.Text = "";
                this.m_volumes.LinkArea = new LinkArea(0, 0);
            }
            else
            {
                StringBuilder stringBuilder = new StringBuilder();
                int linkStart = 0;
                for (int i = 0; i < oldLogFiles.Length; i++)
                {
                    if (i > 0)
                    {
                        stringBuilder.Append(", ");
                    }
                    stringBuilder.Append((i + 1).ToString());
                    // Each link covers only the digits of its volume number and carries that
                    // file's path as LinkData.
                    this.m_volumes.Links.Add(new LinkLabel.Link(linkStart, (i + 1).ToString().Length, oldLogFiles[i]));
                    // This advances past the number and the ", " that precedes the next one,
                    // matching the Append order. For three volumes the text is "1, 2, 3", with
                    // links at offsets 0, 3 and 6.
                    linkStart += (i + 1).ToString().Length + ", ".Length;
                }
                this.m_volumes.Text = stringBuilder.ToString();
            }
            // Each load creates a new LinkLabel, so this handler is attached once per label.
            this.m_volumes.LinkClicked += new LinkLabelLinkClickedEventHandler(this.m_volumes_LinkClicked);
        }
        
        private void m_volumes_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            // This replaces the viewing control. Handlers of Reloaded must read ViewingPortal
            // again to show it; with none, the new control waits for the next read.
            this.m_viewingportal = this.SetupViewer((string)e.Link.LinkData);
            if (this.Reloaded != null)
                this.Reloaded(this, new EventArgs());
        }
        
        private Control m_viewingportal;
        private LoggerInfo m_info;
        private LinkLabel m_volumes;
    }
}
