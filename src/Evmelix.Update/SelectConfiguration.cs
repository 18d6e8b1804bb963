/*
 * Lists this machine's configurations and preselects the first, so OK or Enter returns it without
 * a click; double-clicking an item acts as OK. Afterwards SelectedConfiguration is null unless the
 * dialog closed with OK, and it is also null when the list is empty.
 */
using System;
using System.Windows.Forms;

namespace Evmelix.Update
{
    /// <summary>
    /// Lets the user pick one of this machine's configurations; SelectedConfiguration is null
    /// when the dialog is cancelled.
    /// </summary>
    public class SelectConfiguration : Form
    {
        private ListBox configurationList;
        private Button okButton;
        private Button cancelButton;

        public SelectConfiguration()
        {
            InitializeComponent();
            configurationList.Items.AddRange(Data.GetConfigurations().ToArray());
            if (configurationList.Items.Count > 0)
                configurationList.SelectedIndex = 0;
        }

        public Configuration SelectedConfiguration
        {
            get { return DialogResult == DialogResult.OK ? configurationList.SelectedItem as Configuration : null; }
        }

        private void InitializeComponent()
        {
            this.configurationList = new ListBox();
            this.okButton = new Button();
            this.cancelButton = new Button();
            this.SuspendLayout();
            // 
            // configurationList
            // 
            this.configurationList.Location = new System.Drawing.Point(12, 12);
            this.configurationList.Size = new System.Drawing.Size(290, 108);
            this.configurationList.DoubleClick += (sender, e) => this.okButton.PerformClick();
            // 
            // okButton
            // 
            this.okButton.DialogResult = DialogResult.OK;
            this.okButton.Location = new System.Drawing.Point(146, 128);
            this.okButton.Text = "OK";
            // 
            // cancelButton
            // 
            this.cancelButton.DialogResult = DialogResult.Cancel;
            this.cancelButton.Location = new System.Drawing.Point(227, 128);
            this.cancelButton.Text = "Cancel";
            // 
            // SelectConfiguration
            // 
            this.AcceptButton = this.okButton;
            this.CancelButton = this.cancelButton;
            this.ClientSize = new System.Drawing.Size(314, 163);
            this.Controls.Add(this.configurationList);
            this.Controls.Add(this.okButton);
            this.Controls.Add(this.cancelButton);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.StartPosition = FormStartPosition.CenterParent;
            this.Text = "Select Configuration";
            this.ResumeLayout(false);
        }
    }
}
