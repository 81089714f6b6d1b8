/*
 * Derives a short title from a post description and opens a viewer window for a contract post.
 * Descriptions in RTF are turned into plain text through a RichTextBox before the first non-blank
 * line is taken. ShowInfoForm looks up the project's in-memory data. If that data has contract
 * post nodes, it shows them in a ContractPostViewer. Otherwise it shows the post's description in
 * a RichTextViewer.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using TerProAdmModule.Models;
using TerProAdmModule.Views;

namespace TerProAdmModule.Utils
{
    public class ContractPostUtil
    {
        public static string GetTitleFromDescription(string description)
        {
            if(String.IsNullOrEmpty(description))
            {
                return null;
            }
            
            // An ordinal prefix check marks the text as RTF, so culture rules cannot change the
            // match.
            if (description.StartsWith(@"{\rtf", StringComparison.Ordinal))
            {
                return GetFirstLineFromRtf(description);
            }

            string[] lines = description.Split(new[] {'\r', '\n'}, StringSplitOptions.RemoveEmptyEntries);
            // For "\r\n  Heading \r\nBody" this returns "Heading"; when every line is blank it
            // returns null, whereas the RTF path returns an empty string.
            return lines.Where(line => !String.IsNullOrWhiteSpace(line)).Select(line => line.Trim()).FirstOrDefault();
        }

        private static string GetFirstLineFromRtf(string richText)
        {
            // The control's Text property yields the RTF content as plain text; the control is
            // disposed once that text has been read.
            RichTextBox rtb = new RichTextBox();
            rtb.Rtf = richText;
            
            string caption = "";
            
            string[] lines = rtb.Text.Split(new[] {'\r', '\n'}, StringSplitOptions.RemoveEmptyEntries);
            rtb.Dispose();
            foreach (string line in lines)
            {
                if (line.Trim().Length > 0)
                {
                    caption = line.Trim();
                    break;
                }
            }

            return caption;
        }
        
        /// <summary>
        /// Does nothing without a post or project id. With formPerPost false, any open viewer of
        /// the right type is reused for this post; with true, only one whose caption matches this
        /// post.
        /// </summary>
        public static void ShowInfoForm(string projectId, ContractPost cp, IWin32Window ownerWindow, bool formPerPost = false)
        {
            if (cp == null)
            {
                return;
            }
            
            if (String.IsNullOrEmpty(projectId))
            {
                return;
            }

            // When no data comes back, or it has no post nodes, control falls through to the plain
            // description viewer below.
            ProAdmData data = MemStorage.Instance.GetData(projectId, false);

            if (data != null && data.ContractPostNodes.Count > 0)
            {
                // An existing viewer is re-initialized with this post rather than a second one
                // being opened.
                ContractPostViewer viewer = Application.OpenForms.OfType<ContractPostViewer>().FirstOrDefault(f => !formPerPost || f.Text == ContractPostViewer.CreateText(cp));
                if (viewer != null)
                {
                    viewer.Initialize(data.Project.Id, data.ContractPostNodes, cp);
                    viewer.BringToFront();
                }
                else
                {
                    viewer = new ContractPostViewer();
                    viewer.Initialize(data.Project.Id, data.ContractPostNodes, cp);
                    viewer.Show(ownerWindow);
                    viewer.Activate();
                }
                
                return;
            }
            // For post number "3.1" and title "Walls" this gives "3.1 Walls", used both as the
            // window caption and as the key for finding an open window.
            string formTitle = cp.PostNumber + " " + cp.Title;
            RichTextViewer frm = Application.OpenForms.OfType<RichTextViewer>().FirstOrDefault(f => !formPerPost || f.Text == formTitle);                    
            // With formPerPost false, frm may be showing another post, so the caption is checked
            // again before reuse.
            if (frm != null && frm.Text == formTitle)
            {
                frm.BringToFront();
            }
            else
            {
                // A reused viewer that shows another post gives way to one for this post.
                frm?.Close();
                frm = new RichTextViewer(formTitle, cp.Description);

                // The info link is set only when a base URL is configured; the project, contract
                // and post ids replace the matching placeholders.
                if (!String.IsNullOrEmpty(TerSettings.VmpBaseUrl))
                {
                    frm.InfoUrl = (TerSettings.VmpBaseUrl + ProjectsApi.VmpTemplatePostInfo)
                        .Replace("{projectid}", projectId).Replace("{contractid}", cp.ContractId).Replace("{postid}", cp.Id);
                }
                
                frm.Show(ownerWindow);
                frm.Activate();
            }
        }
    }
}
