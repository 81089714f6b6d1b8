using System;
using System.IO;
using Newtonsoft.Json;
using OpenIdConnect.AuthHelper;
using RestSharp;
using RestSharp.Serialization;
using TerLogger;
using TerProAdmModule.ApiModels;

namespace TerProAdmModule
{
    /// <summary>
    /// Request plumbing for a service client: sign-in and the bearer token, route segments, and
    /// requests whose JSON is written and read with Newtonsoft.Json. A failed request throws with
    /// "StatusCode=&lt;name&gt;" in its message.
    /// </summary>
    public class BaseApi
    {
        /// <summary>
        /// Stands for every project of the tenant.
        /// </summary>
        public const string GlobalProjectId = "00000000-0000-0000-0000-000000000000";

        private const string StatusUriTemplate = "status";
        private const string TemporaryUrlUriTemplate = "{tenantId}/documents/{fileId}/temporaryUrl";

        private readonly RestClient _client;
        private readonly string _apiVersion;
        private string _accessToken;
        private bool? _serviceAvailable;

        public string TenantUniqueId { get; set; }

        public BaseApi(string baseUrl, string apiVersion)
        {
            _client = new RestClient(baseUrl);
            _client.UseSerializer(() => new NewtonsoftJsonRestSerializer());
            _apiVersion = apiVersion;
        }

        /// <summary>
        /// Signs in: silently with the account in the token cache unless forceDialog is set, else
        /// through the sign-in helper as Auth.UserName, unless silentOnly. Gives back the user and
        /// the provider tenant that the token was issued for.
        /// </summary>
        public void GetBearerToken(bool forceDialog, out string userName, ref string providerSpecificTenantId, bool silentOnly)
        {
            SignInResult result = null;
            if (!forceDialog && File.Exists(Auth.CacheFile))
            {
                SignInResult account = JsonConvert.DeserializeObject<SignInResult>(File.ReadAllText(Auth.CacheFile));
                result = SignInService.SignIn(account.UserName, account.TenantId);
            }
            else if (!silentOnly && !String.IsNullOrEmpty(Auth.UserName))
            {
                result = SignInService.SignIn(Auth.UserName, String.IsNullOrEmpty(providerSpecificTenantId) ? Auth.ProviderSpecificTenantId : providerSpecificTenantId);
                Directory.CreateDirectory(Path.GetDirectoryName(Auth.CacheFile));
                File.WriteAllText(Auth.CacheFile, JsonConvert.SerializeObject(new SignInResult { UserName = result.UserName, TenantId = result.TenantId }));
            }

            userName = Auth.UserName ?? "";
            if (result == null)
                return;
            _accessToken = result.AccessToken;
            Auth.UserName = userName = result.UserName;
            Auth.ProviderSpecificTenantId = providerSpecificTenantId = result.TenantId;
        }

        /// <summary>
        /// The current access token; without one, signs in silently (never a dialog unless
        /// forceDialog).
        /// </summary>
        public string GetBearerToken(bool forceDialog)
        {
            if (forceDialog || _accessToken == null)
            {
                string providerSpecificTenantId = null;
                GetBearerToken(forceDialog, out _, ref providerSpecificTenantId, !forceDialog);
            }
            return _accessToken;
        }

        public bool IsLoggedIn()
        {
            return _accessToken != null;
        }

        public void Logout()
        {
            _accessToken = null;
        }

        public void SetUnitTestLoginInfo(string token, string providerSpecificTenantId, string userName)
        {
            _accessToken = token;
            Auth.ProviderSpecificTenantId = providerSpecificTenantId;
            Auth.UserName = userName;
        }

        /// <summary>
        /// Asks the service whether it answers, and remembers the answer for ServiceAvailable.
        /// </summary>
        public void UpdateConnectionStatus(out int responsecode)
        {
            IRestResponse response = _client.Execute(new RestRequest(StatusUriTemplate, Method.GET));
            responsecode = (int)response.StatusCode;
            _serviceAvailable = response.IsSuccessful;
        }

        public bool ServiceAvailable()
        {
            if (_serviceAvailable == null)
                UpdateConnectionStatus(out _);
            return _serviceAvailable.Value;
        }

        /// <summary>
        /// A download address for a document stored through the documents route.
        /// </summary>
        public string GetTemporaryUrl(string fileId, string fileName, out int responsecode)
        {
            var restRequest = new RestRequest()
            {
                Method = Method.GET,
                Resource = TemporaryUrlUriTemplate
            };
            AddUrlSegment(restRequest, "tenantId", TenantUniqueId, nameof(GetTemporaryUrl));
            AddUrlSegment(restRequest, "fileId", fileId, nameof(GetTemporaryUrl));
            restRequest.AddQueryParameter("fileName", Uri.UnescapeDataString(fileName));
            return Execute<UriResponse>(restRequest, out responsecode, null, true, nameof(GetTemporaryUrl)).uri.ToString();
        }

        protected void AddUrlSegment(RestRequest request, string name, string value, string callerName)
        {
            if (String.IsNullOrEmpty(value))
                Logger.Warn($"{callerName}: no value for {{{name}}}");
            request.AddUrlSegment(name, value ?? "");
        }

        /// <summary>
        /// Sends the request and reads the JSON answer into T.
        /// </summary>
        protected T Execute<T>(RestRequest request, out int responsecode, int? timeout, bool authorize, string callerName)
        {
            IRestResponse response = Execute(request, out responsecode, timeout, authorize, callerName);
            return JsonConvert.DeserializeObject<T>(response.Content);
        }

        /// <summary>
        /// Sends the request, with the signed-in user's token when authorize is set; a null timeout
        /// keeps the client's default. Throws when the service does not answer with success.
        /// </summary>
        protected IRestResponse Execute(RestRequest request, out int responsecode, int? timeout, bool authorize, string callerName)
        {
            request.AddQueryParameter("api-version", _apiVersion);
            if (authorize && _accessToken != null)
                request.AddHeader("Authorization", "Bearer " + _accessToken);
            if (timeout.HasValue)
                request.Timeout = timeout.Value;

            IRestResponse response = _client.Execute(request);
            responsecode = (int)response.StatusCode;
            if (!response.IsSuccessful)
            {
                string message = $"{callerName} failed: StatusCode={response.StatusCode} {response.ErrorMessage}";
                Logger.Error(message);
                throw new Exception(message, response.ErrorException);
            }
            return response;
        }

        private class NewtonsoftJsonRestSerializer : IRestSerializer
        {
            public string ContentType { get; set; } = "application/json";

            public string[] SupportedContentTypes { get; } = { "application/json" };

            public DataFormat DataFormat => DataFormat.Json;

            public string Serialize(object obj) => JsonConvert.SerializeObject(obj);

            public string Serialize(Parameter parameter) => Serialize(parameter.Value);

            public T Deserialize<T>(IRestResponse response) => JsonConvert.DeserializeObject<T>(response.Content);
        }
    }
}
