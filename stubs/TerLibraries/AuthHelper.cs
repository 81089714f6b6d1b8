// Plain stand-in for the maker's sign-in helper and the sign-in service behind it: it signs in the
// given user name, with no identity provider, no password and no window, and issues a token that
// the stand-in server reads back to that user and tenant. It is not an identity service.
using System;
using System.Security.Cryptography;
using System.Text;

namespace OpenIdConnect.AuthHelper
{
    public class SignInResult
    {
        public string AccessToken { get; set; }
        public string UserName { get; set; }
        public string TenantId { get; set; }
    }

    public static class SignInService
    {
        private static readonly byte[] Key = Encoding.UTF8.GetBytes("stand-in sign-in service");

        /// <summary>Signs in the user to the given provider tenant (may be empty).</summary>
        public static SignInResult SignIn(string userName, string tenantId)
        {
            string payload = Convert.ToBase64String(Encoding.UTF8.GetBytes(userName + "\n" + (tenantId ?? "")));
            return new SignInResult { AccessToken = payload + "." + Sign(payload), UserName = userName, TenantId = tenantId ?? "" };
        }

        /// <summary>False for a token that this stand-in did not issue.</summary>
        public static bool TryReadToken(string token, out string userName, out string tenantId)
        {
            userName = tenantId = null;
            string[] parts = (token ?? "").Split('.');
            if (parts.Length != 2 || parts[1] != Sign(parts[0]))
                return false;
            string[] fields = Encoding.UTF8.GetString(Convert.FromBase64String(parts[0])).Split('\n');
            userName = fields[0];
            tenantId = fields[1];
            return true;
        }

        private static string Sign(string payload)
        {
            using (var hmac = new HMACSHA256(Key))
                return Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(payload)));
        }
    }
}
