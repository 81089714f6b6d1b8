/*
 * Runs the tenant selection dialog. Each selection change in the view is copied into temporary
 * fields, and only when the dialog closes with OK are those copied to the public Selected
 * properties; any other result leaves the earlier values in place.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms; 

namespace TerProAdmModule.Presenters
{
    using ApiModels;
    using TerProAdmModule.Views;

    public class TenantsFormPresenter
    {
        private readonly ITenantsForm _view;

        public string SelectedTenantId { get; private set; }
        public string SelectedProviderTenantId { get; private set; }
        public string SelectedCompany { get; private set; }

        /// <summary>
        /// Holds the latest selection until the dialog result is known; these stay null if the view
        /// never raises a selection change.
        /// </summary>
        private string tempTenantId;
        private string tempProviderTenantId;
        private string tempCompany;

        public TenantsFormPresenter(ITenantsForm view, IList<Tenant> tenants)
        {
            _view = view;
            // Subscribing before Initialize means any selection event raised while the view is
            // filled is captured.
            _view.ActiveTenantChanged += _view_ActiveTenantChanged;
            _view.Initialize(tenants);
        }

        private void _view_ActiveTenantChanged(object sender, EventArgs e)
        {
            tempTenantId = _view.SelectedTenantId;
            tempProviderTenantId = _view.SelectedProviderTenantId;
            tempCompany = _view.SelectedCompany;
        }

        public DialogResult StartUi()
        {
            try
            {
                var res = _view.ShowDialog();
                if (res == DialogResult.OK)
                {
                    SelectedTenantId = tempTenantId;
                    SelectedProviderTenantId = tempProviderTenantId;
                    SelectedCompany = tempCompany;
                }
                return res;
            }
            catch (Exception ex)
            {
                // On failure the error is logged, None is returned and the Selected properties
                // keep their earlier values.
                TerLogger.Logger.Error("Tenant dialog failed: " + ex.Message, ex);
            }
            return DialogResult.None;
        }
    }
}
