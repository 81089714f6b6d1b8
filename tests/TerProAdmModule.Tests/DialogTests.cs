/*
 * Drives the Windows Forms dialogs and tree controls: the contract posts dialog, the tri-state
 * checkbox tree, drawing in the base tree, the user name and tenant dialogs, and the post info
 * viewers. A modal form is handled by passing Ui.OnWindow a callback before the call that shows
 * the form; the callback clicks buttons and reads controls. Clicks on tree nodes go through
 * reflection to TreeView's protected OnNodeMouseClick, so no real mouse input is needed. Tests
 * that use ProAdmIntegration first sign in and load the posts of p1, so the dialogs have data to
 * show.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using TerProAdmModule.ApiModels;
using TerProAdmModule.Controls;
using TerProAdmModule.Models;
using TerProAdmModule.Presenters;
using TerProAdmModule.Utils;
using TerProAdmModule.Views;
using Xunit;

namespace TerProAdmModule.Tests
{
    public class DialogTests
    {
        /// <summary>
        /// Raises a node click by invoking the protected OnNodeMouseClick. x chooses where on the
        /// row the click lands, and y is two pixels into the node's bounds so that the hit falls on
        /// that row.
        /// </summary>
        private static void Click(TreeView tree, TreeNode node, int x)
        {
            var args = new TreeNodeMouseClickEventArgs(node, MouseButtons.Left, 1, x, node.Bounds.Y + 2);
            typeof(TreeView).GetMethod("OnNodeMouseClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(tree, new object[] { args });
        }

        /// <summary>
        /// Clicks two pixels inside the checkbox rectangle that the tree reports for the node,
        /// which the tree treats as a click on the state image.
        /// </summary>
        private static void ClickStateImage(TriStateCBTreeView tree, TreeNode node) => Click(tree, node, tree.GetTreeItemCheckBoxRect(node).X + 2);

        /// <summary>
        /// Depth-first search for the node whose Tag is a ContractPost with the given Id. Nodes
        /// with another tag, or none, are passed over but their children are still searched; the
        /// result is null when nothing matches.
        /// </summary>
        private static TreeNode Find(TreeNodeCollection nodes, string postId) => nodes.Cast<TreeNode>()
            .Select(n => (n.Tag as ContractPost)?.Id == postId ? n : Find(n.Nodes, postId)).FirstOrDefault(n => n != null);

        [Fact]
        public void TheManageDialogWritesVisibilityBackAndCallsHelp()
        {
            TestService.SignIn();
            ProAdmIntegration.GetAllPosts("p1", true, out _);
            string helpKey = null;
            ProAdmIntegration.SetCallbacks(key => { helpKey = key; return true; });
            string viewerText = null;
            var dialog = Ui.OnWindow<ContractPostsForm>(form =>
            {
                var tree = (TriStateCBTreeView)form.Controls.Find("postsTreeBudget", true)[0];
                tree.ExpandAll();
                // Unchecks post k1-4; once OK is pressed, the test expects k1-4 to be missing from
                // the visible posts.
                ClickStateImage(tree, Find(tree.Nodes, "k1-4"));
                TreeNode post = Find(tree.Nodes, "k1-1");
                // A click ten pixels left of the node's bounds opens a ContractPostViewer for
                // k1-1, and its caption is read while the dialog is still open.
                Click(tree, post, post.Bounds.X - 10);
                viewerText = Application.OpenForms.OfType<ContractPostViewer>().Single().Text;
                // helpBtn calls the callback set by SetCallbacks and passes it the dialog's help
                // key, which helpKey captures.
                Ui.Click(form, "helpBtn");
                Ui.Click(form, "okBtn");
            });

            Assert.True(ProAdmIntegration.ShowManageContractPostsDialog("p1", null));

            Assert.Contains("Manage contract posts for Main project", dialog.Result);
            Assert.Equal("K1_1 Sprenging og masseflytting", viewerText);
            Assert.Equal("/dlg/contents/ContractPostsForm", helpKey);
            // The unchecked post stays hidden after the dialog closes. The next two lines make
            // every p1 post visible again and close the viewers, so later tests start from the
            // same state.
            Assert.DoesNotContain(ProAdmIntegration.GetVisiblePosts("p1", out _), p => p.Id == "k1-4");
            ProAdmIntegration.GetAllPosts("p1", false, out _).ForEach(p => p.Visible = true);
            Application.OpenForms.OfType<ContractPostViewer>().ToList().ForEach(f => f.Close());
        }

        [Fact]
        public void ATriStateClickSetsChildrenMixesAChapterAndKeepsAPostAbove()
        {
            // The state list gets three blank images, one for each state index (0, 1 and 2) that
            // the asserts below expect.
            var tree = new TriStateCBTreeView { StateImageList = new ImageList(), ImageList = new ImageList(), Dock = DockStyle.Fill };
            for (int i = 0; i < 3; i++)
                tree.StateImageList.Images.Add(new Bitmap(16, 16));
            var form = new Form();
            form.Controls.Add(tree);
            TreeNode chapter = tree.Nodes.Add("chapter");
            TreeNode first = chapter.Nodes.Add("first"), second = chapter.Nodes.Add("second");
            TreeNode below = first.Nodes.Add("below");
            // Only first and below carry a ContractPost tag, while chapter and second are plain
            // nodes; this is what makes first keep its own state at the last click.
            first.Tag = new ContractPost();
            below.Tag = new ContractPost();
            foreach (TreeNode node in new[] { chapter, first, second, below })
                tree.SetState(node, TriStateCBTreeView.StateOn);
            form.Show();
            tree.ExpandAll();

            // Clicking the checked chapter turns it and all three nodes under it off (index 0) and
            // unchecks them all.
            ClickStateImage(tree, chapter);
            Assert.Equal(new[] { 0, 0, 0, 0 }, new[] { chapter, first, second, below }.Select(n => n.StateImageIndex));
            Assert.False(first.Checked || second.Checked || chapter.Checked || below.Checked);

            // Checking first also checks below. The chapter, with one child on and one off,
            // becomes mixed and still counts as Checked.
            ClickStateImage(tree, first);
            Assert.Equal(TriStateCBTreeView.StateMixed, chapter.StateImageIndex);
            Assert.True(chapter.Checked && first.Checked && below.Checked && !second.Checked);

            ClickStateImage(tree, below);
            // Unchecking below leaves its post parent first on (1) instead of mixed, while the
            // chapter stays mixed (2).
            Assert.Equal(new[] { 2, 1, 0 }, new[] { chapter, first, below }.Select(n => n.StateImageIndex));
            Assert.True(first.Checked && !below.Checked);
            form.Close();
        }

        [Fact]
        public void ANodeWithoutAnImageIsDrawnWithoutOne()
        {
            // The node sets no image index of its own, while the ImageList holds one image.
            var tree = new BaseTreeView { ImageList = new ImageList() };
            tree.ImageList.Images.Add(new Bitmap(16, 16));
            TreeNode node = tree.Nodes.Add("no image");

            // Calls OnDrawNode directly onto an off-screen bitmap; the test passes if drawing
            // throws no exception.
            using (var bitmap = new Bitmap(200, 20))
            using (var graphics = Graphics.FromImage(bitmap))
                typeof(TreeView).GetMethod("OnDrawNode", BindingFlags.NonPublic | BindingFlags.Instance)
                    .Invoke(tree, new object[] { new DrawTreeNodeEventArgs(graphics, node, new Rectangle(40, 0, 160, 20), TreeNodeStates.Default) });
        }

        [Fact]
        public void TheUserNameDialogGivesTheNameOnOk()
        {
            // The presenter gets the name up front, so pressing OK without typing must return that
            // same name.
            var presenter = new UserPasswordFormPresenter(new UserPasswordForm(), "anna@example.com");
            Ui.OnWindow<UserPasswordForm>(f => Ui.Click(f, "okBtn"));

            Assert.Equal(DialogResult.OK, presenter.StartUi());
            Assert.Equal("anna@example.com", presenter.GivenUsername);
        }

        [Fact]
        public void TheTenantDialogKeepsTheChoiceOnOkAndNotOnCancel()
        {
            var tenants = new List<Tenant>
            {
                new Tenant { tenantUniqueId = "t1", providerSpecificTenantId = "prov-1", tenantDisplayName = "One" },
                new Tenant { tenantUniqueId = "t2", providerSpecificTenantId = "prov-2", tenantDisplayName = "Two" },
                new Tenant { tenantUniqueId = "t3", providerSpecificTenantId = "prov-3", tenantDisplayName = "Three" },
            };
            var presenter = new TenantsFormPresenter(new TenantsForm(), tenants);
            var list = (ListBox)null;
            // Selects the second tenant (index 1) and confirms with OK.
            Ui.OnWindow<TenantsForm>(f => { list = (ListBox)f.Controls.Find("tenantsListBox", true)[0]; list.SelectedIndex = 1; Ui.Click(f, "okBtn"); });
            Assert.Equal(DialogResult.OK, presenter.StartUi());

            // The same presenter is shown again; index 2 is selected and then cancelled.
            Ui.OnWindow<TenantsForm>(f => { list.SelectedIndex = 2; Ui.Click(f, "cancelBtn"); });
            Assert.Equal(DialogResult.Cancel, presenter.StartUi());

            // After Cancel the presenter still holds t2's ids and name, so only OK changes the
            // choice.
            Assert.Equal(new[] { "t2", "prov-2", "Two" }, new[] { presenter.SelectedTenantId, presenter.SelectedProviderTenantId, presenter.SelectedCompany });
        }

        [Fact]
        public void PostInfoShowsThePostWithItsParentProcessPosts()
        {
            TestService.SignIn();
            ProAdmIntegration.GetAllPosts("p1", true, out _);

            // The call returns while the viewer stays open in Application.OpenForms, and the test
            // closes the viewer itself.
            ProAdmIntegration.ShowContractPostInfo("p1", "k1-3");

            var viewer = Application.OpenForms.OfType<ContractPostViewer>().Single();
            string text = viewer.Controls.Find("textBox", true)[0].Text;
            viewer.Close();
            Assert.Equal("K1_3 Cleaning", viewer.Text);
            // The text holds the parent process post K1_1 and its description as well as the
            // post's own description.
            Assert.Contains("K1_1 Sprenging og masseflytting", text);
            Assert.Contains("Blasting.", text);
            Assert.Contains("Cleaning ditches.", text);
        }

        [Fact]
        public void PostInfoWithoutCachedPostsShowsTheDescriptionAndItsWebAddress()
        {
            var post = new ContractPost { Id = "x-1", ContractId = "c-9", PostNumber = "X_1", Title = "Loose post", Description = "Only text." };
            var other = new ContractPost { Id = "x-2", ContractId = "c-9", PostNumber = "X_2", Title = "Other post", Description = "Other text." };

            // Two posts are shown one after the other, but only one RichTextViewer is open
            // afterwards, and it holds the second post.
            ContractPostUtil.ShowInfoForm("project-without-posts", other, null);
            ContractPostUtil.ShowInfoForm("project-without-posts", post, null);

            var viewer = Application.OpenForms.OfType<RichTextViewer>().Single();
            string text = viewer.Controls.Find("textBox", true)[0].Text;
            viewer.Close();
            Assert.Equal("X_1 Loose post", viewer.Text);
            Assert.Equal("Only text.", text);
            // With no posts cached for the project, a plain RichTextViewer shows the description,
            // and its InfoUrl is built from the base address, the project id, the contract id and
            // the post id.
            Assert.Equal("http://vmp.test/#/projects/project-without-posts/contracts/c-9/post/x-1", viewer.InfoUrl);
        }
    }
}
