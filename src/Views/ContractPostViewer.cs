/*
 * Builds a read-only text view of one contract post. It lists the chapter lines on the post's path
 * in the node tree, then each post on that path with its title and description. A link to the
 * post's web page is filled in from a URL template. Initialize fills both the text and the link
 * address, so it must run before the form is shown or the link is clicked. Descriptions go through
 * RichTextViewer.AppendDescription, so RTF text keeps its formatting.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows.Forms;
using TerProAdmModule.ApiModels;
using TerProAdmModule.Models;
using TerProAdmModule.Utils;

namespace TerProAdmModule.Views
{
    /// <summary>
    /// Shows a contract post with the chapters and process posts above it in the post tree, each
    /// with its description, and a link to the post's web page.
    /// </summary>
    public class ContractPostViewer : Form
    {
        private string _postUrl;

        public ContractPostViewer()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The caption for a post, e.g. "K1_15 Excavation".
        /// </summary>
        public static string CreateText(ContractPost cp)
        {
            return cp.PostNumber + " " + cp.Title;
        }

        public void Initialize(string projectId, List<ContractPostNode> nodes, ContractPost post)
        {
            Text = CreateText(post);
            textBox.Clear();

            // A post without number parts is looked up with an empty list rather than null.
            List<PostNumberPart> parts = post.PostNumberParts ?? new List<PostNumberPart>();
            // Chapters on the post's path carry a title but no post.
            for (ContractPostNode node = nodes.GetContractPostNodes(parts).FirstOrDefault(); node != null; node = node.Nodes.FirstOrDefault())
            {
                // The walk starts at the first node matching the parts and follows each node's
                // first child down. Only nodes with no Value, the chapters, add a "code - title"
                // line.
                if (node.Value == null)
                    textBox.AppendText(node.PostNumberPartCode + " - " + node.CodeTitle + "\n");
            }

            List<ContractPost> posts = nodes.GetContractPostList(parts);
            // The post is appended only when the path lookup did not return it, so it is always
            // listed exactly once.
            if (!posts.Contains(post))
                posts.Add(post);
            foreach (ContractPost p in posts)
            {
                textBox.AppendText("\n" + CreateText(p) + "\n");
                RichTextViewer.AppendDescription(textBox, p.Description);
                textBox.AppendText("\n");
            }

            // The three placeholders are replaced in the template. When VmpBaseUrl is empty the
            // link is hidden, so a half-built address is never opened.
            _postUrl = (TerSettings.VmpBaseUrl + ProjectsApi.VmpTemplatePostInfo)
                .Replace("{projectid}", projectId).Replace("{contractid}", post.ContractId).Replace("{postid}", post.Id);
            postLink.Visible = !String.IsNullOrEmpty(TerSettings.VmpBaseUrl);
        }

        private void postLink_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            Process.Start(_postUrl);
        }

        private void InitializeComponent()
        {
            this.textBox = new System.Windows.Forms.RichTextBox();
            this.postLink = new System.Windows.Forms.LinkLabel();
            this.SuspendLayout();
            // 
            // textBox
            // 
            this.textBox.Dock = System.Windows.Forms.DockStyle.Fill;
            this.textBox.Name = "textBox";
            this.textBox.ReadOnly = true;
            // 
            // postLink
            // 
            this.postLink.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.postLink.Name = "postLink";
            this.postLink.Size = new System.Drawing.Size(500, 24);
            this.postLink.Text = "Open the post in web browser";
            this.postLink.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.postLink_LinkClicked);
            // 
            // ContractPostViewer
            // 
            this.ClientSize = new System.Drawing.Size(500, 400);
            this.Controls.Add(this.textBox);
            this.Controls.Add(this.postLink);
            this.Name = "ContractPostViewer";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.ResumeLayout(false);
        }

        private System.Windows.Forms.RichTextBox textBox;
        private System.Windows.Forms.LinkLabel postLink;
    }
}
