/*
 * Dialog in which the user picks which contract posts of a project are visible, shown as two
 * checkbox trees: posts of the selected budget contract, and addition posts tied to that budget
 * contract. Initialize stores the project, contracts and posts, fills the budget combo box and
 * builds both trees through ContractPostList. Changing the combo box writes the current check
 * states back into Posts before the trees are rebuilt. OK does the same write-back, raises
 * ContractPostsSaved and closes the dialog. Most UI updates re-enter themselves through Invoke, so
 * callers on other threads can use them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Threading;
using System.Threading.Tasks;
using System.IO;
using System.Reflection;
using System.Drawing;
using TerTelemetry;
using TerLogger;
using TerProAdmModule.Models;
using TerProAdmModule.Utils;
using TerProAdmModule.Controls;
using Newtonsoft.Json.Linq;
using TerProAdmModule.ApiModels;

namespace TerProAdmModule.Views
{
    public class ContractPostsForm : Form, IContractPostsForm
    {
        /// <summary>
        /// Group box caption used when there is nothing to count; set in Initialize.
        /// </summary>
        string m_ContractpostText;
        /// <summary>
        /// Format string for the group box caption, filled with visible budget, total budget,
        /// visible additions and total additions, in that order.
        /// </summary>
        string m_ContractpostTextNum;
        /// <summary>
        /// Shared list whose Visible flags the trees are built from and written back to.
        /// </summary>
        public List<ContractPost> Posts { get; private set; }
        public Project ProjectInfo { get; private set; }
        public List<Project> Projects { get; private set; }
        public List<Contract> Contracts { get; private set; }
        /// <summary>
        /// The contracts whose Type is "Budget"; this is the data source of the combo box.
        /// </summary>
        public List<Contract> BudgetContracts { get; private set; }

        public event EventHandler ContractPostsSaved;
        public event EventHandler FormShown;
        public event EventHandler HelpShown;

        /// <summary>
        /// LoadImages needs the trees that InitializeComponent creates, so it runs after it.
        /// </summary>
        public ContractPostsForm()
        {
            InitializeComponent();
            ShowIcon = false;
            MinimizeBox = false;
            MaximizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;

            SetStatusText(() => TerProAdmModule.Resources.Strings.ClickToFetchProjects);

            LoadImages();
        }

        public void UpdateProjects(List<Project> projects)
        {
            Projects = projects;
        }

        public void UpdateContracts(List<Contract> contracts)
        {
            Contracts = contracts;
        }

        /// <summary>
        /// Both project and contracts must be non-null, since ProjectInfo.Name and contracts.Where
        /// are used directly. Posts and ProjectInfo are set first because the tree builders leave
        /// the trees empty while either is null.
        /// </summary>
        public void Initialize(Project project, List<Contract> contracts, List<ContractPost> posts)
        {
            Posts = posts;
            ProjectInfo = project;

            Contracts = contracts;
            BudgetContracts = contracts.Where(item => item.Type == "Budget").ToList();

            if (!string.IsNullOrEmpty(ProjectInfo.Name))
            {
                if (this.InvokeRequired)
                {
                    this.Invoke(new MethodInvoker(() =>
                    {
                        Text = string.Format(TerProAdmModule.Resources.Strings.ManageContractPostsFormat, ProjectInfo.Name);
                    }));
                }
                else
                {
                    Text = string.Format(TerProAdmModule.Resources.Strings.ManageContractPostsFormat, ProjectInfo.Name);
                }
            }

            // Null when no budget contract is flagged default; the budget tree is then built with
            // a null contract and the additions tree stays empty.
            Contract defaultBudgetContract = contracts.FirstOrDefault(item => item.Type == "Budget" && item.isDefault == true);

            comboBox1.DataSource = BudgetContracts;
            comboBox1.DisplayMember = "Name";
            comboBox1.ValueMember = "Id";
            comboBox1.SelectedItem = defaultBudgetContract;
            // The handler is attached only after DataSource and SelectedItem are set, so those
            // assignments do not trigger a rebuild.
            comboBox1.SelectedIndexChanged += ComboBox1_SelectedIndexChanged;

            m_ContractpostText = TerProAdmModule.Resources.Strings.ContractPosts;
            m_ContractpostTextNum = TerProAdmModule.Resources.Strings.NumberOfContractPosts;

            SetTabVisibility();

            UpdateTreeViewBudget(defaultBudgetContract);
            UpdateTreeViewAdditions(defaultBudgetContract);

            // Counting is queued on a pool task, which waits and then counts on the UI thread once
            // the trees are filled.
            Task.Factory.StartNew(() => UpdatePostCountLabel(m_ContractpostText, m_ContractpostTextNum));
            ClearStatusText();
        }

        private void ComboBox1_SelectedIndexChanged(object sender, EventArgs e)
        {
            Contract contract = (comboBox1.SelectedItem as Contract);

            // Check states must be saved into Posts before the trees are cleared; otherwise
            // changes made under the previous contract would be lost.
            UpdateContractPostVisibilityFromTreeView();
            UpdateTreeViewBudget(contract);
            UpdateTreeViewAdditions(contract);

            Task.Factory.StartNew(() => UpdatePostCountLabel(m_ContractpostText, m_ContractpostTextNum));
        }

        public void ClearStatusText()
        {
            if(InvokeRequired)
            {
                this.Invoke(new MethodInvoker(() => statusLabel.Text = ""));
                return;
            }
            statusLabel.Text = "";
        }

        /// <summary>
        /// The delegate is invoked on the UI thread, after marshalling when needed.
        /// </summary>
        public void SetStatusText(GetText getText)
        {
            if (InvokeRequired)
            {
                this.Invoke(new MethodInvoker(() => statusLabel.Text = getText.Invoke()));
                return;
            }
            statusLabel.Text = getText();
        }

        protected void OnContractPostsSaved()
        {
            ContractPostsSaved?.Invoke(this, EventArgs.Empty);
        }

        protected void OnFormShown()
        {
            FormShown?.Invoke(this, EventArgs.Empty);
        }

        protected void OnHelpShown()
        {
            HelpShown?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// In ImageList, index 0 is the enabled info icon used by post nodes and index 1 the
        /// disabled one used by chapter nodes. Both trees get their own state image lists in the
        /// order off, on, mixed.
        /// </summary>
        private void LoadImages()
        {
            var imageList = new ImageList();
            imageList.Images.Add(ReadEmbeddedImage("info.png"));
            imageList.Images.Add(ReadEmbeddedImage("info_disabled.png"));

            postsTreeBudget.ImageList = imageList;
            postsTreeAdditions.ImageList = imageList;

            postsTreeBudget.StateImageList = new ImageList();
            postsTreeBudget.StateImageList.Images.Add(ReadEmbeddedImage("bulb_off.png"));
            postsTreeBudget.StateImageList.Images.Add(ReadEmbeddedImage("bulb_on.png"));
            postsTreeBudget.StateImageList.Images.Add(ReadEmbeddedImage("bulb_mixed.png"));

            postsTreeAdditions.StateImageList = new ImageList();
            postsTreeAdditions.StateImageList.Images.Add(ReadEmbeddedImage("bulb_off.png"));
            postsTreeAdditions.StateImageList.Images.Add(ReadEmbeddedImage("bulb_on.png"));
            postsTreeAdditions.StateImageList.Images.Add(ReadEmbeddedImage("bulb_mixed.png"));
        }

        /// <summary>
        /// Looks the image up under the namespace of ProjectsApi plus ".Resources.", and returns
        /// null when no such resource exists.
        /// </summary>
        private Image ReadEmbeddedImage(string filename)
        {
            string resourceId = typeof(ProjectsApi).Namespace + ".Resources." + filename;
            using(Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceId))
            {
                if(stream != null)
                    return Image.FromStream(stream);
            }
            return null;
        }

        /// <summary>
        /// An entry that holds a post becomes a post node. Any other entry becomes a chapter
        /// header, checked, with the disabled icon and no Tag. For example, ChapterTitle "2",
        /// PostNumberPartCode "3" and CodeTitle "Walls" give "2.3 - Walls".
        /// </summary>
        private TreeNode CreateTreeNode(ContractPostNode contractPostNode)
        {
            if (contractPostNode.Value != null)
                return CreateTreeNode(contractPostNode.Value);

            // make a parent node for chapter/sub-chapter nodes
            string title = contractPostNode.PostNumberPartCode;
            if (!string.IsNullOrEmpty(contractPostNode.ChapterTitle))
                title = contractPostNode.ChapterTitle + "." + title;

            return new TreeNode()
            {
                Text = title + " - " + contractPostNode.CodeTitle,
                ImageIndex = 1,
                SelectedImageIndex = 1,
                Checked = true
            };
        }

        /// <summary>
        /// For example, PostNumber "2.3.1", Title "Brick" and Unit "m2" give "2.3.1 - Brick (m2)".
        /// Tag holds the post so that counting and write-back can find it.
        /// </summary>
        private TreeNode CreateTreeNode(ContractPost p)
        {
            return new TreeNode()
            {
                Text = p.PostNumber + " - " + p.Title + (p.Unit != null ? " (" + p.Unit + ")" : ""),
                Tag = p,
                ImageIndex = 0,
                SelectedImageIndex = 0,
                Checked = p.Visible
            };
        }

        private void postsTree_NodeMouseClick(object sender, TreeNodeMouseClickEventArgs e)
        {
            if (e.Node == null || e.Node.Bounds.IsEmpty)
                return;  // happens when a post is at the bottom of the tree

            // A click on the icon of a post node opens its info form. A click anywhere else, such
            // as on the checkbox, only schedules a recount.
            if (ClickedOnNodeIcon(e.X, e.Node) && NodeIconIsEnabled(e.Node))
            {
                if (e.Node.Tag == null)
                    return;

                ContractPostUtil.ShowInfoForm(ProjectInfo.Id, e.Node.Tag as ContractPost, this, false);
            }
            else
            {
                // when clicking on a node, the check-event may not yet have run, causing the display number to be off
                Task.Factory.StartNew(() => UpdatePostCountLabel(m_ContractpostText, m_ContractpostTextNum));
            }
        }

        /// <summary>
        /// The icon is drawn left of the text bounds. For Bounds.X = 60, only x values from 43 to
        /// 57 count as a click on the icon.
        /// </summary>
        private bool ClickedOnNodeIcon(int x, TreeNode node)
        {
            return x < node.Bounds.X-2 && x > node.Bounds.X-18;
        }

        /// <summary>
        /// Only post nodes use image 0, so chapter headers never open an info form.
        /// </summary>
        private bool NodeIconIsEnabled(TreeNode node)
        {
            return node.ImageIndex == 0;
        }

        private void okBtn_Click(object sender, EventArgs e)
        {
            // Write-back runs before the event, so handlers see the updated Visible flags. Setting
            // DialogResult then closes the modal dialog.
            UpdateContractPostVisibilityFromTreeView();

            OnContractPostsSaved();
            DialogResult = DialogResult.OK;
        }

        private void helpBtn_Click(object sender, EventArgs e)
        {
            OnHelpShown();
        }

        /// <summary>
        /// Runs on a pool task, so the 500 ms wait does not block the dialog. The trees are then
        /// counted on the UI thread, which also fills them.
        /// </summary>
        private void UpdatePostCountLabel(string single, string multiple)
        {
            // when updating the comboBox, the nodes are added before the visibility of the last node is changed
            if (Thread.CurrentThread.IsThreadPoolThread)
                Thread.Sleep(500);
            // After the wait, the method re-enters itself on the UI thread. That call is not on a
            // pool thread, so it does not sleep a second time.
            if (InvokeRequired)
            {
                this.Invoke(new MethodInvoker(() => UpdatePostCountLabel(single, multiple)));
                return;
            }

            if ((postsTreeBudget.Nodes.Count == 0 && postsTreeAdditions.Nodes.Count == 0) || Posts == null)
            {
                SetPostsGroupBoxText(single);
            }
            else
            {
                var totalNumBudget = GetTotalContractPostsCount(postsTreeBudget.Nodes);
                var visibleCountBudget = GetVisibleContractPostsCount(postsTreeBudget.Nodes);
                var totalNumAdditions = GetTotalContractPostsCount(postsTreeAdditions.Nodes);
                var visibleCountAdditions = GetVisibleContractPostsCount(postsTreeAdditions.Nodes);

                // For example, 3 of 5 budget posts and 1 of 2 additions checked pass (3, 5, 1, 2)
                // to the format.
                SetPostsGroupBoxText(string.Format(multiple, visibleCountBudget, totalNumBudget, visibleCountAdditions, totalNumAdditions));
            }
        }

        private void SetPostsGroupBoxText(string text)
        {
            if (postsGroupBox.InvokeRequired)
            {
                this.Invoke(new MethodInvoker(() => this.SetPostsGroupBoxText(text)));
                return;
            }
            postsGroupBox.Text = text;
        }

        /// <summary>
        /// Only nodes tagged with a ContractPost and checked are counted, at any depth; chapter
        /// headers never count.
        /// </summary>
        private int GetVisibleContractPostsCount(TreeNodeCollection nodes)
        {
            int visibleNodeCount = 0;
            foreach(TreeNode node in nodes)
            {
                if (node.Nodes.Count > 0)
                    visibleNodeCount += GetVisibleContractPostsCount(node.Nodes);

                if (node.Tag != null && node.Tag is ContractPost && node.Checked)
                    visibleNodeCount++;
            }
            return visibleNodeCount;
        }

        /// <summary>
        /// Same walk as GetVisibleContractPostsCount, but every tagged node is counted whether
        /// checked or not.
        /// </summary>
        private int GetTotalContractPostsCount(TreeNodeCollection nodes)
        {
            int totalNodeCount = 0;
            foreach (TreeNode node in nodes)
            {
                if (node.Nodes.Count > 0)
                    totalNodeCount += GetTotalContractPostsCount(node.Nodes);

                if (node.Tag != null && node.Tag is ContractPost)
                    totalNodeCount++;
            }
            return totalNodeCount;
        }

        /// <summary>
        /// Posts that have no node in either tree keep their current Visible flag.
        /// </summary>
        private void UpdateContractPostVisibilityFromTreeView()
        {
            foreach(TreeNode parentNode in postsTreeBudget.Nodes)
            {
                UpdateContractPostVisibility(parentNode);
            }

            foreach (TreeNode parentNode in postsTreeAdditions.Nodes)
            {
                UpdateContractPostVisibility(parentNode);
            }
        }

        private void UpdateContractPostVisibility(TreeNode node)
        {
            var post = node.Tag as ContractPost;
            if (post != null)
            {
                // Matching is by Id, so the post in Posts is updated even if the node holds a
                // different instance. With duplicate Ids, only the first match changes.
                var existingPost = Posts.FirstOrDefault(p => p.Id == post.Id);
                if (existingPost != null)
                    existingPost.Visible = node.Checked;
            }

            foreach (TreeNode childNode in node.Nodes)
            {
                UpdateContractPostVisibility(childNode);
            }
        }

        /// <summary>
        /// The tree is cleared first, so a missing Posts or ProjectInfo leaves it empty rather than
        /// stale.
        /// </summary>
        private void UpdateTreeViewBudget(Contract contract)
        {
            if (postsTreeBudget.InvokeRequired)
            {
                this.Invoke(new MethodInvoker(() => UpdateTreeViewBudget(contract)));
                return;
            }

            postsTreeBudget.Nodes.Clear();

            if (Posts == null || ProjectInfo == null)
                return;


            ContractPostList nodes = new ContractPostList(Posts, contract, "Budget", null, null, null);

            // BeginUpdate and EndUpdate suppress redrawing while nodes are added. A lone root node
            // is expanded, and check states are applied only after the nodes are in the tree.
            postsTreeBudget.BeginUpdate();
            AddNodesRecursive(postsTreeBudget.Nodes, nodes.Nodes);
            if (postsTreeBudget.Nodes.Count == 1)
                postsTreeBudget.Nodes[0].Expand();
            SetCheckStateRecursivelyBudget(postsTreeBudget.Nodes);
            postsTreeBudget.EndUpdate();

            postsTreeBudget.Enabled = true;
        }

        /// <summary>
        /// Unlike the budget tree, this tree stays empty when no budget contract is selected.
        /// </summary>
        private void UpdateTreeViewAdditions(Contract budgetContract)
        {
            if (postsTreeAdditions.InvokeRequired)
            {
                this.Invoke(new MethodInvoker(() => UpdateTreeViewAdditions(budgetContract)));
                return;
            }

            postsTreeAdditions.Nodes.Clear();

            if (Posts == null || ProjectInfo == null || budgetContract == null)
                return;


            // Built from all Contracts and scoped by the Id of the selected budget contract.
            ContractPostList nodes = new ContractPostList(Posts, null, "Addition", this.Contracts, null, budgetContract.Id);

            postsTreeAdditions.BeginUpdate();
            AddNodesRecursive(postsTreeAdditions.Nodes, nodes.Nodes);
            if (postsTreeAdditions.Nodes.Count == 1)
                postsTreeAdditions.Nodes[0].Expand();
            SetCheckStateRecursivelyAdditions(postsTreeAdditions.Nodes);
            postsTreeAdditions.EndUpdate();

            postsTreeAdditions.Enabled = true;
        }

        /// <summary>
        /// Chapter headers start in the on state; post nodes are on or off according to their
        /// Visible flag.
        /// </summary>
        private void SetCheckStateRecursivelyBudget(TreeNodeCollection nodes)
        {
            foreach (TreeNode node in nodes)
            {
                int value = TriStateCBTreeView.StateOn;
                var contractPost = node.Tag as ContractPost;
                if (contractPost != null)
                    value = contractPost.Visible == true ? TriStateCBTreeView.StateOn : TriStateCBTreeView.StateOff;

                postsTreeBudget.SetState(node, value);


                if (node.Nodes.Count > 0)
                    SetCheckStateRecursivelyBudget(node.Nodes);
            }
        }

        /// <summary>
        /// Same as SetCheckStateRecursivelyBudget, but sets states on the additions tree.
        /// </summary>
        private void SetCheckStateRecursivelyAdditions(TreeNodeCollection nodes)
        {
            foreach (TreeNode node in nodes)
            {
                int value = TriStateCBTreeView.StateOn;
                var contractPost = node.Tag as ContractPost;
                if (contractPost != null)
                    value = contractPost.Visible == true ? TriStateCBTreeView.StateOn : TriStateCBTreeView.StateOff;

                postsTreeAdditions.SetState(node, value);


                if (node.Nodes.Count > 0)
                    SetCheckStateRecursivelyAdditions(node.Nodes);
            }
        }

        /// <summary>
        /// Each entry's children are built and filled recursively before the entry is added, so the
        /// whole depth is copied.
        /// </summary>
        private void AddNodesRecursive(TreeNodeCollection nodes, List<ContractPostNode> contractPostNodes)
        {
            foreach (ContractPostNode node in contractPostNodes)
            {
                TreeNode treeNode = CreateTreeNode(node);

                foreach (ContractPostNode child in node.Nodes)
                {
                    TreeNode childPost = CreateTreeNode(child);
                    AddNodesRecursive(childPost.Nodes, child.Nodes);

                    treeNode.Nodes.Add(childPost);
                }

                nodes.Add(treeNode);
            }
        }

        private void ContractPostsForm_Shown(object sender, EventArgs e)
        {
            OnFormShown();
        }

        /// <summary>
        /// Disables OK and the trees while a caller updates data; pair it with EndUpdate.
        /// </summary>
        public void BeginUpdate()
        {
            EnableDisableControls(false);
        }

        public void EndUpdate()
        {
            EnableDisableControls(true);
        }

        void EnableDisableControls(bool enable)
        {
            if (this.InvokeRequired)
            {
                this.Invoke(new MethodInvoker(() => EnableDisableControls(enable)));
                return;
            }

            okBtn.Enabled = enable;
            postsGroupBox.Enabled = enable;
        }

        private void tabControl_SelectedIndexChanged(object sender, EventArgs e)
        {
            SetTabVisibility();
        }

        /// <summary>
        /// Both trees sit in the group box beside the tab control, not inside its pages. Tab 0
        /// shows the budget tree, and any other tab shows the additions tree.
        /// </summary>
        private void SetTabVisibility()
        {
            if (this.InvokeRequired)
            {
                this.Invoke(new MethodInvoker(SetTabVisibility));
                return;
            }

            if (tabControl.SelectedIndex == 0)
            {
                postsTreeBudget.Visible = true;
                postsTreeAdditions.Visible = false;
            }
            else
            {
                postsTreeBudget.Visible = false;
                postsTreeAdditions.Visible = true;
            }
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(ContractPostsForm));
            this.okBtn = new System.Windows.Forms.Button();
            this.cancelBtn = new System.Windows.Forms.Button();
            this.helpBtn = new System.Windows.Forms.Button();
            this.postsGroupBox = new System.Windows.Forms.GroupBox();
            this.tabControl = new System.Windows.Forms.TabControl();
            this.tabPage1 = new System.Windows.Forms.TabPage();
            this.tabPage2 = new System.Windows.Forms.TabPage();
            this.postsTreeBudget = new TerProAdmModule.Controls.TriStateCBTreeView();
            this.postsTreeAdditions = new TerProAdmModule.Controls.TriStateCBTreeView();
            this.statusStrip1 = new System.Windows.Forms.StatusStrip();
            this.statusLabel = new System.Windows.Forms.ToolStripStatusLabel();
            this.comboBox1 = new System.Windows.Forms.ComboBox();
            this.label1 = new System.Windows.Forms.Label();
            this.postsGroupBox.SuspendLayout();
            this.tabControl.SuspendLayout();
            this.statusStrip1.SuspendLayout();
            this.SuspendLayout();
            // 
            // okBtn
            // 
            resources.ApplyResources(this.okBtn, "okBtn");
            this.okBtn.Name = "okBtn";
            this.okBtn.UseVisualStyleBackColor = true;
            this.okBtn.Click += new System.EventHandler(this.okBtn_Click);
            // 
            // cancelBtn
            // 
            resources.ApplyResources(this.cancelBtn, "cancelBtn");
            this.cancelBtn.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.cancelBtn.Name = "cancelBtn";
            this.cancelBtn.UseVisualStyleBackColor = true;
            // 
            // helpBtn
            // 
            resources.ApplyResources(this.helpBtn, "helpBtn");
            this.helpBtn.Name = "helpBtn";
            this.helpBtn.UseVisualStyleBackColor = true;
            this.helpBtn.Click += new System.EventHandler(this.helpBtn_Click);
            // 
            // postsGroupBox
            // 
            resources.ApplyResources(this.postsGroupBox, "postsGroupBox");
            this.postsGroupBox.Controls.Add(this.tabControl);
            this.postsGroupBox.Controls.Add(this.postsTreeBudget);
            this.postsGroupBox.Controls.Add(this.postsTreeAdditions);
            this.postsGroupBox.Name = "postsGroupBox";
            this.postsGroupBox.TabStop = false;
            // 
            // tabControl
            // 
            resources.ApplyResources(this.tabControl, "tabControl");
            this.tabControl.Controls.Add(this.tabPage1);
            this.tabControl.Controls.Add(this.tabPage2);
            this.tabControl.Name = "tabControl";
            this.tabControl.SelectedIndex = 0;
            this.tabControl.SelectedIndexChanged += new System.EventHandler(this.tabControl_SelectedIndexChanged);
            // 
            // tabPage1
            // 
            resources.ApplyResources(this.tabPage1, "tabPage1");
            this.tabPage1.Name = "tabPage1";
            this.tabPage1.UseVisualStyleBackColor = true;
            // 
            // tabPage2
            // 
            resources.ApplyResources(this.tabPage2, "tabPage2");
            this.tabPage2.Name = "tabPage2";
            this.tabPage2.UseVisualStyleBackColor = true;
            // 
            // postsTreeBudget
            // 
            resources.ApplyResources(this.postsTreeBudget, "postsTreeBudget");
            this.postsTreeBudget.BackColor = System.Drawing.SystemColors.Window;
            this.postsTreeBudget.CheckBoxes = true;
            this.postsTreeBudget.DrawMode = System.Windows.Forms.TreeViewDrawMode.OwnerDrawAll;
            this.postsTreeBudget.Name = "postsTreeBudget";
            this.postsTreeBudget.NodeMouseClick += new System.Windows.Forms.TreeNodeMouseClickEventHandler(this.postsTree_NodeMouseClick);
            // 
            // postsTreeAdditions
            // 
            resources.ApplyResources(this.postsTreeAdditions, "postsTreeAdditions");
            this.postsTreeAdditions.BackColor = System.Drawing.SystemColors.Window;
            this.postsTreeAdditions.CheckBoxes = true;
            this.postsTreeAdditions.DrawMode = System.Windows.Forms.TreeViewDrawMode.OwnerDrawAll;
            this.postsTreeAdditions.Name = "postsTreeAdditions";
            this.postsTreeAdditions.NodeMouseClick += new System.Windows.Forms.TreeNodeMouseClickEventHandler(this.postsTree_NodeMouseClick);
            // 
            // statusStrip1
            // 
            resources.ApplyResources(this.statusStrip1, "statusStrip1");
            this.statusStrip1.ImageScalingSize = new System.Drawing.Size(32, 32);
            this.statusStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.statusLabel});
            this.statusStrip1.Name = "statusStrip1";
            // 
            // statusLabel
            // 
            resources.ApplyResources(this.statusLabel, "statusLabel");
            this.statusLabel.Name = "statusLabel";
            // 
            // comboBox1
            // 
            resources.ApplyResources(this.comboBox1, "comboBox1");
            this.comboBox1.FormattingEnabled = true;
            this.comboBox1.Name = "comboBox1";
            // 
            // label1
            // 
            resources.ApplyResources(this.label1, "label1");
            this.label1.Name = "label1";
            // 
            // ContractPostsForm
            // 
            this.AcceptButton = this.okBtn;
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.cancelBtn;
            this.Controls.Add(this.label1);
            this.Controls.Add(this.comboBox1);
            this.Controls.Add(this.statusStrip1);
            this.Controls.Add(this.postsGroupBox);
            this.Controls.Add(this.helpBtn);
            this.Controls.Add(this.cancelBtn);
            this.Controls.Add(this.okBtn);
            this.Name = "ContractPostsForm";
            this.ShowIcon = false;
            this.Shown += new System.EventHandler(this.ContractPostsForm_Shown);
            this.postsGroupBox.ResumeLayout(false);
            this.tabControl.ResumeLayout(false);
            this.statusStrip1.ResumeLayout(false);
            this.statusStrip1.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();

        }
        #endregion

        private System.ComponentModel.IContainer components;
        /// <summary>
        /// Owner-drawn checkbox tree whose per-node state is set through SetState.
        /// </summary>
        private TerProAdmModule.Controls.TriStateCBTreeView postsTreeBudget;
        private TerProAdmModule.Controls.TriStateCBTreeView postsTreeAdditions;
        private System.Windows.Forms.Button okBtn;
        private System.Windows.Forms.Button cancelBtn;
        private System.Windows.Forms.Button helpBtn;
        private System.Windows.Forms.GroupBox postsGroupBox;
        private System.Windows.Forms.StatusStrip statusStrip1;
        private System.Windows.Forms.ToolStripStatusLabel statusLabel;
        private System.Windows.Forms.TabControl tabControl;
        private System.Windows.Forms.TabPage tabPage1;
        private System.Windows.Forms.TabPage tabPage2;
        /// <summary>
        /// Lists BudgetContracts by Name, with Id as the value member.
        /// </summary>
        private System.Windows.Forms.ComboBox comboBox1;
        private System.Windows.Forms.Label label1;

        /// <summary>
        /// Explicit interface member that shows the form modally.
        /// </summary>
        DialogResult IContractPostsForm.ShowDialog()
        {
            return this.ShowDialog();
        }
    }
}
