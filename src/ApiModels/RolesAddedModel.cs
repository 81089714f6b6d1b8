/*
 * Lists newly granted permission names as plain strings, not UserPermission values.
 */
using System.Collections.Generic;

namespace TerProAdmModule.ApiModels
{
    public class RolesAddedModel
    {
        public List<string> newPermissions { get; set; }
    }
}
