/*
 * Hosts a SingleLogViewerPanel that fills the form above a bottom button strip, and passes every
 * log change on to it. Log and SetLog set the title from the log name first and then hand the log
 * to the panel, which loads and draws it. The Notepad and Print buttons read the path and text
 * back from the panel at click time, so they act on whatever log it holds then.
 */
namespace Evmelix.Logging
{
    using System;
    using System.ComponentModel;
    using System.Diagnostics;
    using System.Drawing;
    using System.Drawing.Printing;
    using System.Windows.Forms;

    /// <summary>
    /// Shows one log, with buttons to open its file in Notepad, print its text, or close. Esc also
    /// closes the form, because CloseButton is its CancelButton.
    /// </summary>
    public class SingleLogViewerForm : Form
    {
        private IContainer components;
        private Panel pnlBottom;
        private Button CloseButton;
        /// <summary>
        /// Holds the only reference to the current log, and the Log getter reads it back from here.
        /// </summary>
        private SingleLogViewerPanel viewerPanel;
        private Button OpenInFileButton;
        private Button PrintButton;

        public SingleLogViewerForm()
        {
            this.InitializeComponent();
        }

        /// <summary>
        /// InitializeComponent must run first, because the Log setter writes to viewerPanel, which
        /// it creates.
        /// </summary>
        public SingleLogViewerForm(ILogViewer viewer)
        {
            this.InitializeComponent();
            // Goes through the setter, so the title is set and the panel loads the log's default
            // window.
            this.Log = viewer;
        }

        public ILogViewer Log
        {
            get
            {
                // Null until a log is set, since InitializeComponent assigns null to the panel's
                // Log.
                return this.viewerPanel.Log;
            }
            // The value must not be null; its name is read for the title first.
            set
            {
                this.Text = "Log: " + value.Info.Name;
                this.viewerPanel.Log = value;
            }
        }

        /// <summary>
        /// Passes the date through so a date-based log opens on that day rather than its default
        /// window.
        /// </summary>
        public void SetLog(ILogViewer log, DateTime? logDate)
        {
            this.Text = "Log: " + log.Info.Name;
            // Unlike the Log setter, the panel keeps this date, and a null date still loads the
            // default window.
            this.viewerPanel.SetLog(log, logDate);
        }

        private void CloseButton_Click(object sender, EventArgs e)
        {
            // Close is needed when the form is shown modeless, where the button's Cancel
            // DialogResult alone does not close it.
            this.Close();
        }

        private void OpenInFileButton_Click(object sender, EventArgs e)
        {
            // Nothing is started when the log has no file path; a message is shown instead.
            if ((this.viewerPanel == null) || string.IsNullOrEmpty(this.viewerPanel.Log.Info.LogPath))
            {
                MessageBox.Show("Unable to Open. The current log file is empty.");
            }
            else
            {
                // Quoted, so a path with spaces or backslashes reaches Notepad as one argument.
                Process.Start("notepad.exe", "\"" + this.viewerPanel.Log.Info.LogPath + "\"");
            }
        }

        private void PrintButton_Click(object sender, EventArgs e)
        {
            // LogText is the text of the portal view drawn in the panel's top half, so null or
            // empty text means there is nothing to print.
            if (string.IsNullOrEmpty(this.viewerPanel.LogText))
            {
                MessageBox.Show("Unable to print. The current log file is empty.");
            }
            else
            {
                // The text is copied into a separate print control, so printing never touches the
                // on-screen view. The control, document and dialog are disposed on leaving.
                using RichTextBoxPrintCtrl richTextBoxPrintCtrl = new RichTextBoxPrintCtrl
                {
                    Text = this.viewerPanel.LogText
                };
                using RichTextBoxPrintDocument document = new RichTextBoxPrintDocument(richTextBoxPrintCtrl);
                using PrintDialog dialog = new PrintDialog
                {
                    AllowSelection = richTextBoxPrintCtrl.SelectionLength > 0,
                    AllowSomePages = false,
                    Document = document
                };
                // Printing happens only when the user confirms the dialog.
                if (dialog.ShowDialog(this) == DialogResult.OK)
                {
                    document.Print();
                }
            }
        }

        protected override void Dispose(bool disposing)
        {
            // InitializeComponent does not assign components, so this step is skipped while it
            // stays null.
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
            this.pnlBottom = new System.Windows.Forms.Panel();
            this.OpenInFileButton = new System.Windows.Forms.Button();
            this.CloseButton = new System.Windows.Forms.Button();
            this.viewerPanel = new Evmelix.Logging.SingleLogViewerPanel();
            this.PrintButton = new System.Windows.Forms.Button();
            this.pnlBottom.SuspendLayout();
            this.SuspendLayout();
            // 
            // pnlBottom
            // 
            this.pnlBottom.Controls.Add(this.PrintButton);
            this.pnlBottom.Controls.Add(this.OpenInFileButton);
            this.pnlBottom.Controls.Add(this.CloseButton);
            this.pnlBottom.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.pnlBottom.Location = new System.Drawing.Point(0, 423);
            this.pnlBottom.Name = "pnlBottom";
            this.pnlBottom.Size = new System.Drawing.Size(632, 30);
            this.pnlBottom.TabIndex = 0;
            // 
            // OpenInFileButton
            // 
            this.OpenInFileButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.OpenInFileButton.Location = new System.Drawing.Point(3, 4);
            this.OpenInFileButton.Name = "OpenInFileButton";
            this.OpenInFileButton.Size = new System.Drawing.Size(75, 23);
            this.OpenInFileButton.TabIndex = 2;
            this.OpenInFileButton.Text = "Open in File";
            this.OpenInFileButton.UseVisualStyleBackColor = true;
            this.OpenInFileButton.Click += new System.EventHandler(this.OpenInFileButton_Click);
            // 
            // CloseButton
            // 
            this.CloseButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.CloseButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.CloseButton.Location = new System.Drawing.Point(554, 4);
            this.CloseButton.Name = "CloseButton";
            this.CloseButton.Size = new System.Drawing.Size(75, 23);
            this.CloseButton.TabIndex = 0;
            this.CloseButton.Text = "Close";
            this.CloseButton.UseVisualStyleBackColor = true;
            this.CloseButton.Click += new System.EventHandler(this.CloseButton_Click);
            // 
            // viewerPanel
            // 
            this.viewerPanel.Dock = System.Windows.Forms.DockStyle.Fill;
            this.viewerPanel.Location = new System.Drawing.Point(0, 0);
            this.viewerPanel.Log = null;
            this.viewerPanel.Name = "viewerPanel";
            this.viewerPanel.Size = new System.Drawing.Size(632, 423);
            this.viewerPanel.TabIndex = 1;
            // 
            // PrintButton
            // 
            this.PrintButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.PrintButton.Location = new System.Drawing.Point(84, 4);
            this.PrintButton.Name = "PrintButton";
            this.PrintButton.Size = new System.Drawing.Size(75, 23);
            this.PrintButton.TabIndex = 3;
            this.PrintButton.Text = "Print";
            this.PrintButton.UseVisualStyleBackColor = true;
            this.PrintButton.Click += new System.EventHandler(this.PrintButton_Click);
            // 
            // SingleLogViewerForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.CloseButton;
            this.ClientSize = new System.Drawing.Size(632, 453);
            this.Controls.Add(this.viewerPanel);
            this.Controls.Add(this.pnlBottom);
            this.Name = "SingleLogViewerForm";
            this.Text = "SingleLogViewerForm";
            this.pnlBottom.ResumeLayout(false);
            this.ResumeLayout(false);

        }
        #endregion
    }
}
