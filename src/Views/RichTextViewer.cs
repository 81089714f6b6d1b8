/*
 * Shows a titled description in a read-only rich text box. A bottom link is visible only while
 * InfoUrl holds a non-empty address. AppendDescription is shared with ContractPostViewer and adds
 * RTF or plain text at the end of any rich text box.
 */
using System;
using System.Diagnostics;
using System.Windows.Forms;

namespace TerProAdmModule.Views
{
    /// <summary>
    /// Shows a description, as rich text when it is RTF, else as plain text, with an optional link to
    /// a web page.
    /// </summary>
    public class RichTextViewer : Form
    {
        private string _infoUrl;

        public RichTextViewer(string title, string description)
        {
            InitializeComponent();
            Text = title;
            AppendDescription(textBox, description);
        }

        /// <summary>
        /// When set, a link opens this address in the browser.
        /// </summary>
        public string InfoUrl
        {
            get { return _infoUrl; }
            set
            {
                _infoUrl = value;
                infoLink.Visible = !String.IsNullOrEmpty(value);
            }
        }

        internal static void AppendDescription(RichTextBox box, string description)
        {
            // The caret is moved to the end first, so that SelectedRtf inserts after the existing
            // text instead of replacing a selection.
            box.SelectionStart = box.TextLength;
            // RTF is recognised only by an ordinal "{\rtf" prefix. Any other text, including RTF
            // with leading spaces, is added as plain text, and null adds nothing.
            if (description != null && description.StartsWith(@"{\rtf", StringComparison.Ordinal))
                box.SelectedRtf = description;
            else
                box.AppendText(description ?? "");
        }

        private void infoLink_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            Process.Start(InfoUrl);
        }

        private void InitializeComponent()
        {
            this.textBox = new System.Windows.Forms.RichTextBox();
            this.infoLink = new System.Windows.Forms.LinkLabel();
            this.SuspendLayout();
            // 
            // textBox
            // 
            this.textBox.Dock = System.Windows.Forms.DockStyle.Fill;
            this.textBox.Name = "textBox";
            this.textBox.ReadOnly = true;
            // 
            // infoLink
            // 
            this.infoLink.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.infoLink.Name = "infoLink";
            this.infoLink.Size = new System.Drawing.Size(500, 24);
            this.infoLink.Text = "Open in web browser";
            this.infoLink.Visible = false;
            this.infoLink.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.infoLink_LinkClicked);
            // 
            // RichTextViewer
            // 
            this.ClientSize = new System.Drawing.Size(500, 400);
            this.Controls.Add(this.textBox);
            this.Controls.Add(this.infoLink);
            this.Name = "RichTextViewer";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.ResumeLayout(false);
        }

        private System.Windows.Forms.RichTextBox textBox;
        private System.Windows.Forms.LinkLabel infoLink;
    }
}
