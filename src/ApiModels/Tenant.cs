/*
 * Describes a tenant with display name, ids, enabled flag and organization id. ToString gives
 * "North (t1)" for name North with unique id t1.
 */
namespace TerProAdmModule.ApiModels
{
    public class Tenant
    {
        public string tenantDisplayName { get; set; }

        public string providerSpecificTenantId { get; set; }

        public string tenantUniqueId { get; set; }

        public bool isEnabled { get; set; }

        public string organizationId { get; set; }

        public override string ToString()
        {
            return $"{tenantDisplayName} ({tenantUniqueId})";
        }
    }
}
