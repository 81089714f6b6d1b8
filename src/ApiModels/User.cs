/*
 * Describes a user in a tenant with ids, display and principal names, and per-project roles.
 * ProjectRole keeps the role name as a string, so names outside UserRole are still accepted.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace TerProAdmModule.ApiModels
{
    public class ProjectRole
    {
        public string roleName { get; set; }

        public string projectId { get; set; }
    }

    public class User
    {
        public List<ProjectRole> projectRoles { get; set; }

        public string tenantUniqueId { get; set; }

        public string userUniqueId { get; set; }

        public string userDisplayName { get; set; }

        public string userPrincipalName { get; set; }

        public string providerSpecificUserId { get; set; }
    }
}
