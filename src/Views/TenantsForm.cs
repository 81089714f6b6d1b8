/*
 * A dialog that lists tenants by their display name. Initialize fills the list and selects the
 * first entry, and each change of selection raises ActiveTenantChanged. The Selected properties
 * read the chosen tenant and give null while nothing is selected. OK and Cancel close the dialog
 * with the matching DialogResult.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using TerProAdmModule.ApiModels;

namespace TerProAdmModule.Views
{
    /// <summary>
    /// Lets the user choose one of the tenants they belong to.
    /// </summary>
    public class TenantsForm : Form, ITenantsForm
    {
        public event EventHandler ActiveTenantChanged;

        public TenantsForm()
        {
            InitializeComponent();
        }

        public IList<Tenant> Tenants { get; private set; }

        private Tenant SelectedTenant => tenantsListBox.SelectedItem as Tenant;

        public string SelectedTenantId => SelectedTenant?.tenantUniqueId;

        public string SelectedProviderTenantId => SelectedTenant?.providerSpecificTenantId;

        public string SelectedCompany => SelectedTenant?.tenantDisplayName;

        public void Initialize(IList<Tenant> tenants)
        {
            Tenants = tenants;
            // The list is cleared first so that a second Initialize call does not duplicate
            // entries.
            tenantsListBox.Items.Clear();
            foreach (Tenant tenant in tenants)
                tenantsListBox.Items.Add(tenant);
            // Selecting index 0 after the clear changes the selection from none, so
            // ActiveTenantChanged fires once. With an empty list nothing is selected and no event
            // is raised.
            if (tenantsListBox.Items.Count > 0)
                tenantsListBox.SelectedIndex = 0;
        }

        private void tenantsListBox_SelectedIndexChanged(object sender, EventArgs e)
        {
            ActiveTenantChanged?.Invoke(this, EventArgs.Empty);
        }

        private void InitializeComponent()
        {
            this.tenantsLabel = new System.Windows.Forms.Label();
            this.tenantsListBox = new System.Windows.Forms.ListBox();
            this.okBtn = new System.Windows.Forms.Button();
            this.cancelBtn = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // tenantsLabel
            // 
            this.tenantsLabel.AutoSize = true;
            this.tenantsLabel.Location = new System.Drawing.Point(12, 12);
            this.tenantsLabel.Name = "tenantsLabel";
            this.tenantsLabel.Text = "Choose the organization to sign in to:";
            // 
            // tenantsListBox
            // 
            this.tenantsListBox.DisplayMember = "tenantDisplayName";
            this.tenantsListBox.Location = new System.Drawing.Point(12, 32);
            this.tenantsListBox.Name = "tenantsListBox";
            this.tenantsListBox.Size = new System.Drawing.Size(300, 121);
            this.tenantsListBox.SelectedIndexChanged += new System.EventHandler(this.tenantsListBox_SelectedIndexChanged);
            // 
            // okBtn
            // 
            this.okBtn.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.okBtn.Location = new System.Drawing.Point(156, 165);
            this.okBtn.Name = "okBtn";
            this.okBtn.Size = new System.Drawing.Size(75, 23);
            this.okBtn.Text = "OK";
            // 
            // cancelBtn
            // 
            this.cancelBtn.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.cancelBtn.Location = new System.Drawing.Point(237, 165);
            this.cancelBtn.Name = "cancelBtn";
            this.cancelBtn.Size = new System.Drawing.Size(75, 23);
            this.cancelBtn.Text = "Cancel";
            // 
            // TenantsForm
            // 
            this.AcceptButton = this.okBtn;
            this.CancelButton = this.cancelBtn;
            this.ClientSize = new System.Drawing.Size(324, 200);
            this.Controls.Add(this.tenantsLabel);
            this.Controls.Add(this.tenantsListBox);
            this.Controls.Add(this.okBtn);
            this.Controls.Add(this.cancelBtn);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "TenantsForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Organizations";
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        private System.Windows.Forms.Label tenantsLabel;
        private System.Windows.Forms.ListBox tenantsListBox;
        private System.Windows.Forms.Button okBtn;
        private System.Windows.Forms.Button cancelBtn;
    }
}
