using System;
using System.ComponentModel.DataAnnotations;
using System.IO;

namespace TerProAdmModule
{
    /// <summary>
    /// The account that signs in: its user name and provider tenant, the registry key under which
    /// the worker keeps them, and the token cache file that lets a later sign-in run silently.
    /// </summary>
    public static class Auth
    {
        /// <summary>
        /// Under HKEY_CURRENT_USER.
        /// </summary>
        public const string RegistryKey = @"Software\TerProAdmModule";

        public static string UserName { get; set; }

        public static string ProviderSpecificTenantId { get; set; }

        public static string CacheFile { get; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TerProAdmModule", "tokencache.json");

        public static bool EmailIsValid(string email)
        {
            return !String.IsNullOrEmpty(email) && new EmailAddressAttribute().IsValid(email);
        }
    }
}
