/*
 * Holds a user's profile: name, unique id, email and its state, language, principal name, whether
 * the user is external, and the inherited Id.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace TerProAdmModule.ApiModels
{
    public class UserDetails : BaseEntity
    {
        public string name { get; set; }

        public string userUniqueId { get; set; }

        public string email { get; set; }

        public string emailState { get; set; }

        public string language { get; set; }

        public bool isExternalUser { get; set; }

        public string userPrincipalName { get; set; }
    }
}
