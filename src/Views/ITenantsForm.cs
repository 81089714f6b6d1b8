/*
 * Declares a modal tenant picker. Initialize supplies the tenants, and ShowDialog displays them.
 * The chosen tenant, provider tenant and company are read back as strings, and ActiveTenantChanged
 * signals a new selection.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using TerProAdmModule.ApiModels;

namespace TerProAdmModule.Views
{
    public interface ITenantsForm
    {
        event EventHandler ActiveTenantChanged;

        IList<Tenant> Tenants { get; }

        string SelectedTenantId { get; }

        string SelectedProviderTenantId { get; }

        string SelectedCompany { get; }

        void Initialize(IList<Tenant> tenants);

        DialogResult ShowDialog();
    }
}
