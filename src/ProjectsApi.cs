/*
 * Wraps an HTTP service for tenants, projects, contracts, posts, measurements, attachments, the
 * current user's permissions, roles and details, and the Metrix file, model and quantity routes.
 * Each call follows the same path: build a RestSharp request from one of the route templates, fill
 * its placeholders with AddUrlSegment, add any query parameters or JSON body, then run it through
 * Execute. Execute hands back the deserialized body and the HTTP status through the out parameter,
 * and callers here treat a null result as an answer without a body. TenantUniqueId is shared by
 * nearly every call, so SetTenantUniqueId must run before the tenant-scoped methods. Three caches
 * hold user details, per-project permissions and per-project roles, each under its own lock.
 * AddUserRole, HandleRolesAdded and HandleRolesRemoved patch the cached lists in place, and the
 * two Clear methods reset them.
 */
namespace TerProAdmModule
{
    using Microsoft.AspNetCore.SignalR.Client;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using RestSharp;
    using System.Reflection;
    using Volue.Infrastructure.GeminiConnected.SignalR.Models.Identity;
    using System.Net;
    using Newtonsoft.Json;
    using Microsoft.Win32;
    using TerLogger;
    using TerProAdmModule.ApiModels;
    using static TerProAdmModule.Auth;

    /// <summary>
    /// One instance holds the tenant id and all three caches, so every call about the signed-in
    /// user should go through the same instance. The caches are only read or changed while their
    /// lock is held.
    /// </summary>
    public class ProjectsApi : BaseApi
    {
        /// <summary>
        /// Route templates. Each {name} placeholder is replaced by the AddUrlSegment call with the
        /// same name, so a placeholder renamed here must also be renamed in every method that fills
        /// it. Every template starts with {tenantId}, filled from TenantUniqueId, except
        /// TenantsUriTemplate, which has no placeholder, and TenantInfoUriTemplate, whose tenant id
        /// is a parameter.
        /// </summary>
        private const string ProjectsUriTemplate = "{tenantId}/projects";
        /// <summary>
        /// GetProjectsMeta reads this tenant-wide list, while GetUserProjectsMeta reads the
        /// user-scoped route below. Both deserialize into List&lt;Project&gt;.
        /// </summary>
        private const string ProjectsMetaUriTemplate = "{tenantId}/projects/meta";

        private const string UserProjectsMetaUriTemplate = "{tenantId}/user/projects/meta";
        /// <summary>
        /// Used with GET by GetProject and with PUT by UpdateProject. The HTTP method alone selects
        /// the operation.
        /// </summary>
        private const string ProjectUriTemplate = "{tenantId}/projects/{projectId}";
        /// <summary>
        /// Shared by GetPosts (GET) and NewPost (POST).
        /// </summary>
        private const string PostsUriTemplate = "{tenantId}/projects/{projectId}/contracts/{contractId}/posts";
        private const string ContractsUriTemplate = "{tenantId}/projects/{projectId}/contracts";
        private const string ContractUriTemplate = "{tenantId}/projects/{projectId}/contracts/{contractId}";
        /// <summary>
        /// Unlike ContractsUriTemplate, this route has no contract segment. GetPostsMeta still
        /// reads it as a ContractMeta.
        /// </summary>
        private const string PostsMetadataUriTemplate = "{tenantId}/projects/{projectId}/posts/meta";

        /// <summary>
        /// NewMeasurement posts to this route. The Metrix estimated and actual routes further down
        /// extend the same prefix with "/estimated" or "/actual".
        /// </summary>
        private const string CreateMeasurementsUriTemplate = "{tenantId}/projects/{projectId}/contracts/{contractId}/posts/{postId}/measurements";

        /// <summary>
        /// Filtered by GetMeasurements, which adds one measurementStatus query parameter per
        /// requested status.
        /// </summary>
        private const string MeasurementsUriTemplate = "{tenantId}/projects/{projectId}/measurements";
        /// <summary>
        /// Holds two file ids. Both callers put their fileIdInternal argument into the
        /// client-provided segment and their fileId argument into the connected-file segment.
        /// </summary>
        private const string AnyMeasurementsExistUriTemplate = "{tenantId}/projects/{projectId}/measurementItems/{measurementItemClientProvidedId}/{measurementItemConnectedFileId}/anyMeasurementsExist";
        private const string DeleteAllMeasurementsUriTemplate = "{tenantId}/projects/{projectId}/measurementItems/{measurementItemClientProvidedId}/{measurementItemConnectedFileId}/deleteAllMeasurements";
        /// <summary>
        /// The same path as GetMeasurementsUriTemplate. DeleteMeasurement sends DELETE here, and
        /// GetMeasurementById sends GET to the other constant.
        /// </summary>
        private const string MeasurementsDeleteUriTemplate = "{tenantId}/projects/{projectId}/contracts/{contractId}/posts/{postId}/measurements/{measurementId}";

        // Deprecated uris
        private const string MeasurementsByPostUriTemplate = "{tenantId}/projects/{projectId}/posts/{postId}/measurements";

        /// <summary>
        /// The comment and approval routes address a measurement by project, post and id with no
        /// contract segment, unlike the attachment route after them.
        /// </summary>
        private const string MeasurementCommentUriTemplate = "{tenantId}/projects/{projectId}/posts/{postId}/measurements/{id}/comments";
        private const string MeasurementApprovalUriTemplate = "{tenantId}/projects/{projectId}/posts/{postId}/measurements/{id}/approval";
        private const string MeasurementAttachmentUriTemplate = "{tenantId}/projects/{projectId}/contracts/{contractId}/posts/{postId}/measurements/{id}/attachments";

        private const string GetMeasurementsUriTemplate = "{tenantId}/projects/{projectId}/contracts/{contractId}/posts/{postId}/measurements/{measurementId}";
        /// <summary>
        /// Read by GetMeasurementsSummaries, which always adds approvalStatus and adds
        /// newCommentsDate only when a date is given.
        /// </summary>
        private const string MeasurementsSummaryUriTemplate = "{tenantId}/projects/{projectId}/measurementssummaries";
        private const string MeasurementItemsUriTemplate = "{tenantId}/projects/{projectId}/measurementItems";
        /// <summary>
        /// The only route that puts a fixed word between the tenant and the project segment.
        /// SaveAttachment uploads raw file bytes here instead of a JSON body.
        /// </summary>
        private const string DocumentsUriTemplate = "{tenantId}/documents/projects/{projectId}";
        /// <summary>
        /// GetUserPermissions narrows this route with the searchMode and projectid query parameters
        /// instead of path segments.
        /// </summary>
        private const string UserPermissionsUriTemplate = "{tenantId}/user/permissions";
        /// <summary>
        /// Addresses any user by id, while UserRolesUriTemplate below always reads the signed-in
        /// user's roles for one project given in the query.
        /// </summary>
        private const string UserRolesAddUriTemplate = "{tenantId}/projects/{projectId}/users/{userUniqueId}/roles";
        private const string UserRolesUriTemplate = "{tenantId}/user/roles";
        private const string UserDetailsUriTemplate = "{tenantId}/user/details";
        private const string TenantsUriTemplate = "tenants";
        private const string TenantInfoUriTemplate = "tenants/{tenantId}";
        private const string ProjectUsersUriTemplate = "{tenantId}/projects/{projectId}/users/members";
        private const string ModulesUriTemplate = "{tenantId}/projects/{projectId}/modules";
        /// <summary>
        /// A connected file id in the path identifies the file for the Metrix info PUT. The
        /// correlation routes that follow send a pair in the body on PUT and take one file id in
        /// the path on DELETE.
        /// </summary>
        private const string MetrixPutFileUriTemplate = "{tenantId}/projects/{projectId}/files/{connectedFileId}";
        private const string MetrixPutCorrelatedFilesUriTemplate = "{tenantId}/projects/{projectId}/filesCorrelations";
        private const string MetrixDeleteCorrelatedFilesUriTemplate = "{tenantId}/projects/{projectId}/filesCorrelations/{connectedFileId}";
        private const string MetrixGetFilesAndCorrelationsUriTemplate = "{tenantId}/projects/{projectId}/massReports/files/meta";
        /// <summary>
        /// The estimated and actual quantity routes mirror each other: creation takes contract and
        /// post segments, while bulk delete and bulk read work per file or per project.
        /// </summary>
        private const string MetrixCreateEstimatedQuantityUriTemplate = "{tenantId}/projects/{projectId}/contracts/{contractId}/posts/{postId}/measurements/estimated";
        private const string MetrixDeleteEstimatedQuantitiesUriTemplate = "{tenantId}/projects/{projectId}/files/{connectedFileId}/measurements/estimated";
        private const string MetrixGetEstimatedQuantitiesUriTemplate = "{tenantId}/projects/{projectId}/measurements/estimated";
        /// <summary>
        /// The geometry and revision routes for a single estimated or actual measurement hang off
        /// that measurement's id. The /model and /model/revision routes for a whole file use the
        /// connected file id instead.
        /// </summary>
        private const string MetrixCreateEstimatedQuantityGeometryUriTemplate = "{tenantId}/projects/{projectId}/contracts/{contractId}/posts/{postId}/measurements/estimated/{estimatedMeasurementId}/model";
        private const string MetrixGetEstimatedQuantityGeometryRevisionUriTemplate = "{tenantId}/projects/{projectId}/contracts/{contractId}/posts/{postId}/measurements/estimated/{estimatedMeasurementId}/model/revision";
        private const string MetrixCreateActualQuantityGeometryUriTemplate = "{tenantId}/projects/{projectId}/contracts/{contractId}/posts/{postId}/measurements/actual/{actualMeasurementId}/model";
        private const string MetrixGetActualQuantityGeometryRevisionUriTemplate = "{tenantId}/projects/{projectId}/contracts/{contractId}/posts/{postId}/measurements/actual/{actualMeasurementId}/model/revision";
        private const string MetrixCreateActualQuantityUriTemplate = "{tenantId}/projects/{projectId}/contracts/{contractId}/posts/{postId}/measurements/actual";
        private const string MetrixDeleteActualQuantitiesUriTemplate = "{tenantId}/projects/{projectId}/files/{connectedFileId}/measurements/actual";
        private const string MetrixGetActualQuantitiesUriTemplate = "{tenantId}/projects/{projectId}/measurements/actual";
        /// <summary>
        /// Used with PUT by PutMetrixModel and with DELETE by DeleteMetrixModel.
        /// </summary>
        private const string MetrixModelGeometryUriTemplate = "{tenantId}/projects/{projectId}/files/{connectedFileId}/model";
        private const string MetrixGetModelRevisionUriTemplate = "{tenantId}/projects/{projectId}/files/{connectedFileId}/model/revision";
        /// <summary>
        /// Read per contract, post and file. A single historical entry is deleted through the next
        /// route by its own id.
        /// </summary>
        private const string MetrixGetActualHistoricalQuantitiesUriTemplate = "{tenantId}/projects/{projectId}/contracts/{contractId}/posts/{postId}/files/{connectedFileId}/measurements/actual/history";
        private const string MetrixDeleteActualHistoricalQuantityUriTemplate = "{tenantId}/projects/{projectId}/contracts/{contractId}/posts/{postId}/measurements/actual/history/{historicalActualMeasurementId}";

        // URL templates for use with VolueMeasurementPayments
        public const string VmpTemplatePostInfo = "#/projects/{projectid}/contracts/{contractid}/post/{postid}";
        /// <summary>
        /// These public templates use lowercase placeholders ({projectid}, {contractid}, {postid})
        /// and a "#/" fragment prefix, unlike the private route templates above. Code that fills
        /// them must use these exact spellings.
        /// </summary>
        public const string VmpTemplatePostShowHistory = "#/projects/{projectid}/contracts/{contractid}/post/{postid}/post-history";
        public const string VmpTemplatePostProposals = "#/projects/{projectid}/contracts/{contractid}/post-proposals/{postid}/proposals";


        /// <summary>
        /// Null means "not fetched yet". GetUserDetails fills it on first use, and
        /// ClearCachedUserDetails resets it. Any read or write happens under
        /// m_cachedUserDetailsMutex.
        /// </summary>
        private UserDetails m_cachedUserDetails = null;
        private object m_cachedUserDetailsMutex = new object();
        /// <summary>
        /// Keyed by project id, or by GlobalProjectId for the tenant-wide set. The stored lists are
        /// the same instances returned to callers and patched by AddUserRole and the role event
        /// handlers. The dictionary itself serves as the lock.
        /// </summary>
        private readonly Dictionary<string, List<UserPermission>> m_cachedUserPermissions = new Dictionary<string, List<UserPermission>>();
        /// <summary>
        /// Keyed by project id only. GlobalProjectId never becomes a key, because GetUserRoles
        /// throws for it before reaching the cache.
        /// </summary>
        private readonly Dictionary<string, List<UserRole>> m_cachedUserRoles = new Dictionary<string, List<UserRole>>();

        /// <summary>
        /// Forwards the base URL and the fixed string "2.1" to BaseApi.
        /// </summary>
        public ProjectsApi(string baseUrl) : base(baseUrl, "2.1") {
        }
        public String Url { get; set; }

        /// <summary>
        /// Tenant-scoped calls read TenantUniqueId when they build their request, so this must be
        /// set first. Changing it leaves all three caches untouched, because they are keyed by
        /// project id alone. ClearCachedUserDetails and ClearCachedRolesAndPermissions empty them.
        /// </summary>
        public void SetTenantUniqueId(string tenantUniqueId) {
            TenantUniqueId = tenantUniqueId;
        }

        /// <summary>
        /// Convenience overload for the tenant currently set through SetTenantUniqueId.
        /// </summary>
        public Tenant GetTenantInfo(out int responsecode) {
            return GetTenantInfo(TenantUniqueId, out responsecode);
        }

        /// <summary>
        /// Get information about one tenant (the currently logged in user's tenant)
        /// </summary>
        /// <param name="responsecode"></param>
        /// <returns></returns>
        public Tenant GetTenantInfo(string tenantId, out int responsecode) {
            // Takes the tenant id as an argument instead of reading TenantUniqueId, so it can be
            // used before SetTenantUniqueId has run.
            var restRequest = new RestRequest()
            {
                Method = Method.GET,
                Resource = TenantInfoUriTemplate,
            };
            AddUrlSegment(restRequest, "tenantId", tenantId, nameof(GetTenantInfo));
            // Passes false as the fourth argument to Execute, as GetTenants does. Every other call
            // in this class passes true.
            return Execute<Tenant>(restRequest, out responsecode, null, false, nameof(GetTenantInfo));
        }

        /// <summary>
        /// Return a list of applications the client should display to users
        /// </summary>
        /// <param name="projectId"></param>
        /// <param name="responsecode"></param>
        /// <returns></returns>
        public List<ApplicationModule> GetModules(string projectId, out int responsecode)
        {
            // The server answers with a map from module name to an enabled flag, and this method
            // reduces it to the enabled names that match an ApplicationModule member.
            var restRequest = new RestRequest
            {
                Method = Method.GET,
                Resource = ModulesUriTemplate
            };
            AddUrlSegment(restRequest, "tenantId", TenantUniqueId, nameof(GetModules));
            AddUrlSegment(restRequest, "projectId", projectId, nameof(GetModules));
            ModuleStates moduleStates = Execute<ModuleStates>(restRequest, out responsecode, null, true, nameof(GetModules));
            // An answer without a body gives no modules.
            if (moduleStates == null)
                return new List<ApplicationModule>();
            // The capacity is the full map size, an upper bound, since disabled or unknown entries
            // are dropped. The map itself must not be null once a body is present.
            List<ApplicationModule> result = new List<ApplicationModule>(moduleStates.moduleStates.Count);
            foreach (KeyValuePair<string, bool> keyValuePair in moduleStates.moduleStates)
            {
                // An entry is kept only if its flag is true and its key parses, ignoring case, as
                // an ApplicationModule. A known name mapped to false is dropped, and so is a true
                // entry whose key names no member.
                if (keyValuePair.Value && Enum.TryParse(keyValuePair.Key, true, out ApplicationModule module))
                {
                    result.Add(module);
                }
            }
            return result;
        }


        /// <summary>
        /// Looks up tenants by user principal name, optionally narrowed by the identity provider's
        /// tenant id. It does not use TenantUniqueId, so it can run before a tenant is chosen.
        /// </summary>
        public List<Tenant> GetTenants(string principalname, string providerTenantId, out int responsecode) {
            var restRequest = new RestRequest() {
                Method = Method.GET,
                Resource = TenantsUriTemplate
            };
            // Checked before any request is built into a call, so an invalid address costs no
            // round trip and leaves responsecode unassigned, because the method exits by throwing.
            if (!EmailIsValid(principalname)) {
                throw new ArgumentException("principalname=" + principalname + " is an invalid email adress");
            }

            restRequest.AddQueryParameter("userPrincipalName", principalname);
            
            // Null or empty leaves the providerSpecificTenantId parameter out of the query
            // entirely.
            if (!String.IsNullOrEmpty(providerTenantId)) {
                restRequest.AddQueryParameter("providerSpecificTenantId", providerTenantId);
            }
            return Execute<List<Tenant>>(restRequest, out responsecode, null, false, nameof(GetTenants));
        }

        /// <summary>
        /// Returns the contracts of one project as a single ContractMeta object, not a list.
        /// </summary>
        public ContractMeta GetContracts(string projectId, out int responsecode) {
            var restRequest = new RestRequest() {
                Method = Method.GET,
                Resource = ContractsUriTemplate
            };
            AddUrlSegment(restRequest, "tenantId", TenantUniqueId, nameof(GetContracts));
            AddUrlSegment(restRequest, "projectId", projectId, nameof(GetContracts));
            return Execute<ContractMeta>(restRequest, out responsecode, null, true, nameof(GetContracts));
        }

        /// <summary>
        /// Three project listings share the List&lt;Project&gt; result type: this full list, the
        /// tenant-wide meta list and the user-scoped meta list.
        /// </summary>
        public List<Project> GetProjects(out int responsecode) {
            var restRequest = new RestRequest() {
                Method = Method.GET,
                Resource = ProjectsUriTemplate
            };
            AddUrlSegment(restRequest, "tenantId", TenantUniqueId, nameof(GetProjects));
            return Execute<List<Project>>(restRequest, out responsecode, null, true, nameof(GetProjects));
        }

        public List<Project> GetProjectsMeta(out int responsecode)
        {
            var restRequest = new RestRequest()
            {
                Method = Method.GET,
                Resource = ProjectsMetaUriTemplate
            };
            AddUrlSegment(restRequest, "tenantId", TenantUniqueId, nameof(GetProjectsMeta));
            return Execute<List<Project>>(restRequest, out responsecode, null, true, nameof(GetProjectsMeta));
        }

        /// <summary>
        /// Reads post metadata for the whole project into the same ContractMeta type that
        /// GetContracts returns.
        /// </summary>
        public ContractMeta GetPostsMeta(string projectId, out int responsecode) {
            var restRequest = new RestRequest() {
                Method = Method.GET,
                Resource = PostsMetadataUriTemplate
            };
            AddUrlSegment(restRequest, "tenantId", TenantUniqueId, nameof(GetPostsMeta));
            AddUrlSegment(restRequest, "projectId", projectId, nameof(GetPostsMeta));
            
            return Execute<ContractMeta>(restRequest, out responsecode, null, true, nameof(GetPostsMeta));
        }

        public List<Project> GetUserProjectsMeta(out int responsecode)
        {
            var restRequest = new RestRequest()
            {
                Method = Method.GET,
                Resource = UserProjectsMetaUriTemplate
            };
            AddUrlSegment(restRequest, "tenantId", TenantUniqueId, nameof(GetUserProjectsMeta));
            return Execute<List<Project>>(restRequest, out responsecode, null, true, nameof(GetUserProjectsMeta));
        }

        /// <summary>
        /// Fetches one contract, addressed by tenant, project and contract id.
        /// </summary>
        public Contract GetContract(string projectId, string contractId, out int responsecode) {
            var restRequest = new RestRequest() {
                Method = Method.GET,
                Resource = ContractUriTemplate
            };
            AddUrlSegment(restRequest, "tenantId", TenantUniqueId, nameof(GetContract));
            AddUrlSegment(restRequest, "projectId", projectId, nameof(GetContract));
            AddUrlSegment(restRequest, "contractId", contractId, nameof(GetContract));
            return Execute<Contract>(restRequest, out responsecode, null, true, nameof(GetContract));
        }

        /// <summary>
        /// Fetches one project. UpdateProject uses the same route with PUT.
        /// </summary>
        public Project GetProject(string projectId, out int responsecode) {
            var restRequest = new RestRequest() {
                Method = Method.GET,
                Resource = ProjectUriTemplate
            };
            AddUrlSegment(restRequest, "tenantId", TenantUniqueId, nameof(GetProject));
            AddUrlSegment(restRequest, "projectId", projectId, nameof(GetProject));
            return Execute<Project>(restRequest, out responsecode, null, true, nameof(GetProject));
        }

        /// <summary>
        /// Create a new project.
        /// Allowed to be called by entre admin and provider.
        /// </summary>
        /// <param name="name">New project's name.</param>
        /// <param name="projectNumber">New project's number.</param>
        /// <param name="responsecode">HTTP response code returned by the call.</param>
        /// <returns>The created project.</returns>
        public Project CreateProject(string name, string projectNumber, out int responsecode)
        {
            // Only Name and ProjectNumber are set on the body, so every other Project field is
            // serialized with its default value. The created project comes back from the server.
            var restRequest = new RestRequest()
            {
                Method = Method.POST,
                Resource = ProjectsUriTemplate
            };
            AddUrlSegment(restRequest, "tenantId", TenantUniqueId, nameof(CreateProject));
            var body = new Project
            {
                Name = name,
                ProjectNumber = projectNumber,
            };
            restRequest.AddJsonBody(body);
            return Execute<Project>(restRequest, out responsecode, null, true, nameof(CreateProject));
        }

        /// <summary>
        /// projectToUpdate must not be null: its Id fills the {projectId} segment, and the whole
        /// object is sent as the JSON body.
        /// </summary>
        public Project UpdateProject(Project projectToUpdate, out int responsecode) {
            var restRequest = new RestRequest() {
                Method = Method.PUT,
                Resource = ProjectUriTemplate
            };

            AddUrlSegment(restRequest, "tenantId", TenantUniqueId, nameof(UpdateProject));
            AddUrlSegment(restRequest, "projectId", projectToUpdate.Id, nameof(UpdateProject));
            restRequest.AddJsonBody(projectToUpdate);
            return Execute<Project>(restRequest, out responsecode, null, true, nameof(UpdateProject));
        }

        /// <summary>
        /// Lists the posts of one contract. NewPost posts to the same route.
        /// </summary>
        public List<Post> GetPosts(string projectId, string contractId, out int responsecode) {
            var restRequest = new RestRequest() {
                Method = Method.GET,
                Resource = PostsUriTemplate
            };
            AddUrlSegment(restRequest, "tenantId", TenantUniqueId, nameof(GetPosts));
            AddUrlSegment(restRequest, "projectId", projectId, nameof(GetPosts));
            AddUrlSegment(restRequest, "contractId", contractId, nameof(GetPosts));
            return Execute<List<Post>>(restRequest, out responsecode, null, true, nameof(GetPosts));
        }

        /// <summary>
        /// approvalStatus is always sent, as the enum member's name produced by ToString.
        /// </summary>
        public List<MeasurementsSummary> GetMeasurementsSummaries(string projectId, ApprovalStatus approvalStatus, DateTime newCommentsDate, out int responsecode) {
            var restRequest = new RestRequest()
            {
                Method = Method.GET,
                Resource = MeasurementsSummaryUriTemplate
            };
            AddUrlSegment(restRequest, "tenantId", TenantUniqueId, nameof(GetMeasurementsSummaries));
            AddUrlSegment(restRequest, "projectId", projectId, nameof(GetMeasurementsSummaries));
            restRequest.AddQueryParameter("approvalStatus", approvalStatus.ToString());
            // DateTime.MinValue means "no date filter" and the parameter is left out. The "o"
            // format is round-trip ISO 8601, for example 2020-01-02T03:04:05.0000000Z;
            // AddQueryParameter escapes its ':' and '+'.
            if (newCommentsDate != DateTime.MinValue) {
                restRequest.AddQueryParameter("newCommentsDate", newCommentsDate.ToString("o"));
            }
            return Execute<List<MeasurementsSummary>>(restRequest, out responsecode, null, true, nameof(GetMeasurementsSummaries));
        }

        /// <summary>
        /// Returns the measurement items of a project as one MeasurementItemsFileTotal object.
        /// </summary>
        public MeasurementItemsFileTotal GetMeasurementItemsFileTotal(string projectId, out int responsecode) {
            var restRequest = new RestRequest()
            {
                Method = Method.GET,
                Resource = MeasurementItemsUriTemplate
            };
            AddUrlSegment(restRequest, "tenantId", TenantUniqueId, nameof(GetMeasurementItemsFileTotal));
            AddUrlSegment(restRequest, "projectId", projectId, nameof(GetMeasurementItemsFileTotal));
            return Execute<MeasurementItemsFileTotal>(restRequest, out responsecode, null, true, nameof(GetMeasurementItemsFileTotal));
        }

        /// <summary>
        /// Goes through the same cache as GetUserPermissions. That method never returns null in the
        /// code shown, so Contains cannot fail on a missing list.
        /// </summary>
        public bool CheckUserPermission(string projectId, UserPermission permission, SignalRConnection signalR, out int responsecode) {
            return GetUserPermissions(projectId, signalR, out responsecode).Contains(permission);
        }

        /// <summary>
        /// Returns the permissions for the current user in the given projet, and may also return the global permissions (all permissions the user has in all projects in the tenant)
        /// It will use a cached response when one exists, otherwise it makes a new request.
        /// </summary>
        /// <param name="projectId">Given project id, or GlobalProjectId if asking for all projects in the tenant</param>
        /// <param name="signalR">SignalR connection through which to update permissions if needed.</param>
        public List<UserPermission> GetUserPermissions(string projectId, SignalRConnection signalR, out int responsecode) {
            // The request is built before the cache is checked, but it is only sent on a cache
            // miss.
            var restRequest = new RestRequest()
            {
                Method = Method.GET,
                Resource = UserPermissionsUriTemplate
            };
            AddUrlSegment(restRequest, "tenantId", TenantUniqueId, nameof(GetUserPermissions));
            // GlobalProjectId switches the query to AllRolesInTenant and omits projectid. Any
            // other id asks ByProject for that project.
            if (projectId != GlobalProjectId) {
                restRequest.AddQueryParameter("searchMode", "ByProject");
                restRequest.AddQueryParameter("projectid", projectId);
            } else {
                restRequest.AddQueryParameter("searchMode", "AllRolesInTenant");
            }

            List<UserPermission> permissions = null;

            // The lock is held across the HTTP request. A second caller for any project waits, and
            // if the first caller cached its result, a second caller for the same project is then
            // served from the cache. A slow request also delays AddUserRole's permission update
            // and the role event handlers.
            lock (m_cachedUserPermissions) {
                if (m_cachedUserPermissions.TryGetValue(projectId, out permissions)) {
                    // A cache hit reports 200 without contacting the server.
                    responsecode = (int)HttpStatusCode.OK;
                    return permissions;
                }

                permissions = new List<UserPermission>();
                List<string> permissionNames = Execute<List<string>>(restRequest, out responsecode, null, true, nameof(GetUserPermissions));
                // An answer without a body gives an empty list, which is not cached.
                if (permissionNames == null)
                    return permissions;
                foreach (string permission in permissionNames) {
                    // Names are matched to UserPermission ignoring case, and names with no match
                    // are skipped silently. For example, if the server sends ["a", "b"] and only
                    // "b" parses, the result holds just that one permission.
                    if (Enum.TryParse(permission, true, out UserPermission parsedPermission)) {
                        permissions.Add(parsedPermission);
                    }
                }

                // Caching happens only while the passed connection reports Connected. Otherwise
                // every call fetches again. Once cached, a list changes only through AddUserRole,
                // HandleRolesAdded, HandleRolesRemoved and ClearCachedRolesAndPermissions.
                if (signalR != null && signalR.ConnectionState == HubConnectionState.Connected) {
                    // Dictionary.Add throws on a duplicate key. It cannot meet one here, because
                    // the TryGetValue miss and this Add happen under the same lock.
                    m_cachedUserPermissions.Add(projectId, permissions);
                }
            }

            // On a miss, the returned list is the same instance just cached, so a caller that
            // changes it changes the cache too.
            return permissions;
        }

        /// <summary>
        /// Goes through the cached GetUserRoles, so it throws for GlobalProjectId just as that
        /// method does.
        /// </summary>
        public bool CheckUserRole(string projectId, UserRole role, SignalRConnection signalR, out int responsecode) {
            return GetUserRoles(projectId, signalR, out responsecode).Contains(role);
        }

        /// <summary>
        /// Returns the roles the current user has in the given project.
        /// </summary>
        /// <param name="projectId">Given project id; GlobalProjectId is not supported</param>
        /// <param name="signalR">SignalR connection through which to update permissions if needed.</param>
        public List<UserRole> GetUserRoles(string projectId, SignalRConnection signalR, out int responsecode) {
            // Logged and then thrown before any request or cache access, so responsecode is never
            // assigned in this case.
            if (projectId == GlobalProjectId)
            {
                Logger.Error($"{MethodInfo.GetCurrentMethod().Name}: UserRoles not supported for global projects");
                throw (new Exception("UserRoles not supported for global projects"));
            }

            var restRequest = new RestRequest()
            {
                Method = Method.GET,
                Resource = UserRolesUriTemplate
            };
            AddUrlSegment(restRequest, "tenantId", TenantUniqueId, nameof(GetUserRoles));
            // Unlike GetUserPermissions, this sends only projectid and no searchMode.
            restRequest.AddQueryParameter("projectid", projectId);

            List<UserRole> roles = null;

            // Same locking and cache-hit rules as GetUserPermissions: the request runs under the
            // lock, and a hit reports 200.
            lock (m_cachedUserRoles) {
                if (m_cachedUserRoles.TryGetValue(projectId, out roles)) {
                    responsecode = (int)HttpStatusCode.OK;
                    return roles;
                }

                roles = new List<UserRole>();
                List<string> roleNames = Execute<List<string>>(restRequest, out responsecode, null, true, nameof(GetUserRoles));
                // As in GetUserPermissions, an answer without a body is not cached.
                if (roleNames == null)
                    return roles;
                foreach (string role in roleNames) {
                    // Role names are parsed ignoring case, and unknown names are dropped, as with
                    // permissions.
                    if (Enum.TryParse(role, true, out UserRole parsedRole)) {
                        roles.Add(parsedRole);
                    }
                }

                // Cached only while the SignalR connection is Connected, as with permissions.
                if (signalR != null && signalR.ConnectionState == HubConnectionState.Connected) {
                    m_cachedUserRoles.Add(projectId, roles);
                }
            }

            return roles;
        }

        public UserDetails GetUserDetails(out int responsecode) {
            // Unlike the role and permission caches, this one does not depend on a SignalR
            // connection. A null result leaves the field null, so the next call asks the server
            // again. Once set, the value is returned with 200 until ClearCachedUserDetails runs.
            lock (m_cachedUserDetailsMutex) {
                if (m_cachedUserDetails == null) {
                    var restRequest = new RestRequest()
                    {
                        Method = Method.GET,
                        Resource = UserDetailsUriTemplate
                    };
                    AddUrlSegment(restRequest, "tenantId", TenantUniqueId, nameof(GetUserDetails));
                    m_cachedUserDetails = Execute<UserDetails>(restRequest, out responsecode, null, true, nameof(GetUserDetails));
                } else {
                    responsecode = (int)HttpStatusCode.OK;
                }
                return m_cachedUserDetails;
            }
        }

        /// <summary>
        /// A null or empty approvalStatuses list sends no status filter.
        /// </summary>
        public List<Measurement> GetMeasurements(string projectId, List<ApprovalStatus> approvalStatuses, out int responsecode) {
            var restRequest = new RestRequest()
            {
                Method = Method.GET,
                Resource = MeasurementsUriTemplate
            };
            AddUrlSegment(restRequest, "tenantId", TenantUniqueId, nameof(GetMeasurements));
            AddUrlSegment(restRequest, "projectId", projectId, nameof(GetMeasurements));
            // Each status adds its own measurementStatus parameter. For example, two statuses
            // produce "measurementStatus=<first>&measurementStatus=<second>", using the enum
            // names.
            if (approvalStatuses != null) {
                foreach (var approvalStatus in approvalStatuses) {
                    restRequest.AddQueryParameter("measurementStatus", approvalStatus.ToString());
                }
            }
            return Execute<List<Measurement>>(restRequest, out responsecode, null, true, nameof(GetMeasurements));
        }

        /// <summary>
        /// Available from 21.0. Use 'getMeasurements' and do filter on postid instead.
        /// </summary>
        public List<Measurement> GetMeasurementsByPostId(string projectId, string postId, string approvalStatus, out int responsecode) {
            // Uses the deprecated per-post route and passes approvalStatus through unchanged as a
            // string, unlike GetMeasurementsSummaries, which takes the enum.
            var restRequest = new RestRequest()
            {
                Method = Method.GET,
                Resource = MeasurementsByPostUriTemplate
            };
            AddUrlSegment(restRequest, "tenantId", TenantUniqueId, nameof(GetMeasurementsByPostId));
            AddUrlSegment(restRequest, "projectId", projectId, nameof(GetMeasurementsByPostId));
            AddUrlSegment(restRequest, "postId", postId, nameof(GetMeasurementsByPostId));
            restRequest.AddQueryParameter("approvalStatus", approvalStatus);
            return Execute<List<Measurement>>(restRequest, out responsecode, null, true, nameof(GetMeasurementsByPostId));
        }

        /// <summary>
        /// Reads a single measurement by its full path of project, contract, post and measurement
        /// id.
        /// </summary>
        public Measurement GetMeasurementById(string projectId, string contractId, string postId, string measurementId, out int responsecode) {
            var restRequest = new RestRequest()
            {
                Method = Method.GET,
                Resource = GetMeasurementsUriTemplate
            };
            AddUrlSegment(restRequest, "tenantId", TenantUniqueId, nameof(GetMeasurementById));
            AddUrlSegment(restRequest, "projectId", projectId, nameof(GetMeasurementById));
            AddUrlSegment(restRequest, "contractId", contractId, nameof(GetMeasurementById));
            AddUrlSegment(restRequest, "postId", postId, nameof(GetMeasurementById));
            AddUrlSegment(restRequest, "measurementId", measurementId, nameof(GetMeasurementById));
            return Execute<Measurement>(restRequest, out responsecode, null, true, nameof(GetMeasurementById));
        }

        /// <summary>
        /// The post is sent as given, and the server's version of it is returned.
        /// </summary>
        public Post NewPost(Post post, string projectId, string contractId, out int responsecode) {
            var restRequest = new RestRequest()
            {
                Method = Method.POST,
                Resource = PostsUriTemplate
            };
            AddUrlSegment(restRequest, "tenantId", TenantUniqueId, nameof(NewPost));
            AddUrlSegment(restRequest, "projectId", projectId, nameof(NewPost));
            AddUrlSegment(restRequest, "contractId", contractId, nameof(NewPost));
            restRequest.AddJsonBody(post);
            return Execute<Post>(restRequest, out responsecode, null, true, nameof(NewPost));
        }

        /// <summary>
        /// The measurement is posted unchanged under the given contract and post. Compare
        /// NewEstimatedQuantity, which copies only selected fields.
        /// </summary>
        public Measurement NewMeasurement(Measurement measurement, string projectId, string contractId, string postId, out int responsecode)
        {
            var restRequest = new RestRequest()
            {
                Method = Method.POST,
                Resource = CreateMeasurementsUriTemplate
            };
            AddUrlSegment(restRequest, "tenantId", TenantUniqueId, nameof(NewMeasurement));
            AddUrlSegment(restRequest, "projectId", projectId, nameof(NewMeasurement));
            AddUrlSegment(restRequest, "contractId", contractId, nameof(NewMeasurement));
            AddUrlSegment(restRequest, "postId", postId, nameof(NewMeasurement));
            restRequest.AddJsonBody(measurement);
            return Execute<Measurement>(restRequest, out responsecode, null, true, nameof(NewMeasurement));
        }

        /// <summary>
        /// Only comment.Text is sent, wrapped in a CommentModel. Every other member of the Comment
        /// is ignored. The response body is not read.
        /// </summary>
        public void NewMeasurementComment(Comment comment, string projectId, string postId, string id, out int responsecode) {
            var restRequest = new RestRequest()
            {
                Method = Method.POST,
                Resource = MeasurementCommentUriTemplate
            };
            AddUrlSegment(restRequest, "tenantId", TenantUniqueId, nameof(NewMeasurementComment));
            AddUrlSegment(restRequest, "projectId", projectId, nameof(NewMeasurementComment));
            AddUrlSegment(restRequest, "postId", postId, nameof(NewMeasurementComment));
            AddUrlSegment(restRequest, "id", id, nameof(NewMeasurementComment));
            restRequest.AddJsonBody(new CommentModel { Comment = comment.Text });
            Execute(restRequest, out responsecode, null, true, nameof(NewMeasurementComment));
        }

        /// <summary>
        /// The approval is sent verbatim as the ApprovalStatus string of an ApprovalModel.
        /// </summary>
        public void NewMeasurementApproval(string approval, string projectId, string postId, string id, out int responsecode) {
            var restRequest = new RestRequest()
            {
                Method = Method.POST,
                Resource = MeasurementApprovalUriTemplate
            };
            AddUrlSegment(restRequest, "tenantId", TenantUniqueId, nameof(NewMeasurementApproval));
            AddUrlSegment(restRequest, "projectId", projectId, nameof(NewMeasurementApproval));
            AddUrlSegment(restRequest, "postId", postId, nameof(NewMeasurementApproval));
            AddUrlSegment(restRequest, "id", id, nameof(NewMeasurementApproval));
            restRequest.AddJsonBody(new ApprovalModel { ApprovalStatus = approval });
            Execute(restRequest, out responsecode, null, true, nameof(NewMeasurementApproval));
        }

        /// <summary>
        /// fileIdInternal goes into the client-provided-id segment and fileId into the
        /// connected-file-id segment.
        /// </summary>
        public bool AnyMeasurementsExistsForFileId(string projectId, string fileId, string fileIdInternal, out int responsecode)
        {
            var restRequest = new RestRequest()
            {
                Method = Method.GET,
                Resource = AnyMeasurementsExistUriTemplate
            };
            AddUrlSegment(restRequest, "tenantId", TenantUniqueId, nameof(AnyMeasurementsExistsForFileId));
            AddUrlSegment(restRequest, "projectId", projectId, nameof(AnyMeasurementsExistsForFileId));
            AddUrlSegment(restRequest, "measurementItemClientProvidedId", fileIdInternal, nameof(AnyMeasurementsExistsForFileId));
            AddUrlSegment(restRequest, "measurementItemConnectedFileId", fileId, nameof(AnyMeasurementsExistsForFileId));
            AnyMeasurementsExist ret = Execute<AnyMeasurementsExist>(restRequest, out responsecode, null, true, nameof(AnyMeasurementsExistsForFileId));
            // A missing body gives false, the same as a "no measurements" answer. Only
            // responsecode tells the two apart.
            return ret != null && ret.Exists;
        }

        /// <summary>
        /// Uses the same segment mapping as AnyMeasurementsExistsForFileId and removes every
        /// measurement tied to that file pair.
        /// </summary>
        public void DeleteAllMeasurementsForFileId(string projectId, string fileId, string fileIdInternal, out int responsecode)
        {
            var restRequest = new RestRequest()
            {
                Method = Method.DELETE,
                Resource = DeleteAllMeasurementsUriTemplate
            };
            AddUrlSegment(restRequest, "tenantId", TenantUniqueId, nameof(DeleteAllMeasurementsForFileId));
            AddUrlSegment(restRequest, "projectId", projectId, nameof(DeleteAllMeasurementsForFileId));
            AddUrlSegment(restRequest, "measurementItemClientProvidedId", fileIdInternal, nameof(DeleteAllMeasurementsForFileId));
            AddUrlSegment(restRequest, "measurementItemConnectedFileId", fileId, nameof(DeleteAllMeasurementsForFileId));
            Execute(restRequest, out responsecode, null, true, nameof(DeleteAllMeasurementsForFileId));
        }

        /// <summary>
        /// The id argument fills the {measurementId} segment.
        /// </summary>
        public void DeleteMeasurement(string projectId, string contractId, string postId, string id, out int responsecode) {
            var restRequest = new RestRequest()
            {
                Method = Method.DELETE,
                Resource = MeasurementsDeleteUriTemplate
            };
            AddUrlSegment(restRequest, "tenantId", TenantUniqueId, nameof(DeleteMeasurement));
            AddUrlSegment(restRequest, "projectId", projectId, nameof(DeleteMeasurement));
            AddUrlSegment(restRequest, "contractId", contractId, nameof(DeleteMeasurement));
            AddUrlSegment(restRequest, "postId", postId, nameof(DeleteMeasurement));
            AddUrlSegment(restRequest, "measurementId", id, nameof(DeleteMeasurement));
            Execute(restRequest, out responsecode, null, true, nameof(DeleteMeasurement));
        }

        /// <summary>
        /// Copies Uri, Chainage, Note and DisplayName into an AttachmentModel, so other members of
        /// the Attachment are not sent. The file itself is expected to be uploaded already, for
        /// example through SaveAttachment, whose UriResponse carries a URI.
        /// </summary>
        public void NewMeasurementAttachment(Attachment attachment, string projectId, string contractId, string postId, string id, out int responsecode) {
            var restRequest = new RestRequest()
            {
                Method = Method.POST,
                Resource = MeasurementAttachmentUriTemplate
            };
            AddUrlSegment(restRequest, "tenantId", TenantUniqueId, nameof(NewMeasurementAttachment));
            AddUrlSegment(restRequest, "projectId", projectId, nameof(NewMeasurementAttachment));
            AddUrlSegment(restRequest, "contractId", contractId, nameof(NewMeasurementAttachment));
            AddUrlSegment(restRequest, "postId", postId, nameof(NewMeasurementAttachment));
            AddUrlSegment(restRequest, "id", id, nameof(NewMeasurementAttachment));
            restRequest.AddJsonBody(new AttachmentModel
            {
                Uri = attachment.Uri,
                Chainage = attachment.Chainage,
                Note = attachment.Note,
                displayName = attachment.DisplayName
            });
            Execute(restRequest, out responsecode, null, true, nameof(NewMeasurementAttachment));
        }

        /// <summary>
        /// Lists the members of one project.
        /// </summary>
        public List<User> GetUsersInProject(string projectId, out int responsecode) {
            var restRequest = new RestRequest() {
                Method = Method.GET,
                Resource = ProjectUsersUriTemplate
            };
            AddUrlSegment(restRequest, "tenantId", TenantUniqueId, nameof(GetUsersInProject));
            AddUrlSegment(restRequest, "projectId", projectId, nameof(GetUsersInProject));
            return Execute<List<User>>(restRequest, out responsecode, null, true, nameof(GetUsersInProject));
        }

        /// <summary>
        /// Reads the whole file into memory at once, so the file must exist and be readable, or
        /// File.ReadAllBytes throws before any request is sent.
        /// </summary>
        public UriResponse SaveAttachment(string filename, string projectId, out int responsecode) {
            var restRequest = new RestRequest(Method.POST)
            {
                Method = Method.POST,
                Resource = DocumentsUriTemplate
            };
            AddUrlSegment(restRequest, "tenantId", TenantUniqueId, nameof(SaveAttachment));
            AddUrlSegment(restRequest, "projectId", projectId, nameof(SaveAttachment));
            // The content type comes from the local registry through GetContentType and can be
            // null for an unregistered extension.
            restRequest.AddHeader("Content-Type", GetContentType(filename));
            // Only the file name goes into the header. For example, "C:\docs\plan.pdf" becomes
            // "attachment; filename=plan.pdf".
            restRequest.AddHeader("Content-Disposition", String.Format("attachment; filename={0}", Path.GetFileName(filename)));
            // For a RequestBody parameter, RestSharp uses the parameter's name as the body's
            // content type, which is why GetContentType is passed as the name here.
            restRequest.AddParameter(GetContentType(filename), File.ReadAllBytes(filename), ParameterType.RequestBody);
            return Execute<UriResponse>(restRequest, out responsecode, null, true, nameof(SaveAttachment));
        }

        /// <summary>
        /// Looks up the content type registered for the file's extension.
        /// </summary>
        /// <param name="fileName"></param>
        /// <returns></returns>
        public static string GetContentType(string fileName)
        {
            // Path.GetExtension keeps the leading dot, so "plan.pdf" yields ".pdf", which matches
            // the form of the extension subkeys under HKEY_CLASSES_ROOT. A name without an
            // extension yields an empty string, which returns null here.
            string extension = Path.GetExtension(fileName);
            if (String.IsNullOrWhiteSpace(extension))
            {
                return null;
            }
            // Reads the Windows registry, so the result depends on what the local machine has
            // registered for that extension. An extension with no key returns null.
            RegistryKey key = Registry.ClassesRoot.OpenSubKey(extension);
            if (key == null)
            {
                return null;
            }
            // The value is read before the key is disposed. A missing value, a value that is not a
            // string, or a blank string all give null.
            string contentType = key.GetValue("Content Type") as string;
            key.Dispose();
            if (!String.IsNullOrWhiteSpace(contentType))
            {
                return contentType;
            }
            return null;
        }

        /// <summary>
        /// Clears the cached user details result to force a new fetch of user details the next time they are asked
        /// </summary>
        public void ClearCachedUserDetails()
        {
            // Takes the same mutex as GetUserDetails, so the reset cannot interleave with a fetch
            // in progress.
            lock (m_cachedUserDetailsMutex)
            {
                m_cachedUserDetails = null;
            }
        }

        /// <summary>
        /// Clears the cached "user permissions" and "user roles" done per project as fetched by "GetUserRoles" and "GetUserPermissions".
        /// </summary>
        public void ClearCachedRolesAndPermissions()
        {
            // The two caches are cleared under separate locks, one after the other. No method here
            // holds two of these locks at once, but between the two steps another thread can see
            // permissions cleared while roles are still cached.
            lock (m_cachedUserPermissions)
            {
                m_cachedUserPermissions.Clear();
            }
            lock (m_cachedUserRoles)
            {
                m_cachedUserRoles.Clear();
            }
        }

        public void AddUserRole(string projectId, string userUniqueId, UserRole userRole, out int responsecode)
        {
            // Grants userRole to any user in a project. When that user is the signed-in one, the
            // method also patches the cached roles and permissions, so the cache matches without a
            // new fetch.
            var restRequest = new RestRequest()
            {
                Method = Method.POST,
                Resource = UserRolesAddUriTemplate
            };
            AddUrlSegment(restRequest, "tenantId", TenantUniqueId, nameof(AddUserRole));
            AddUrlSegment(restRequest, "projectId", projectId, nameof(AddUserRole));
            AddUrlSegment(restRequest, "userUniqueId", userUniqueId, nameof(AddUserRole));
            // The role is sent as a one-element array.
            restRequest.AddJsonBody(new UserRole[] { userRole });

            // responsecode reports this POST. The GetUserDetails call below discards its own code.
            RolesAddedModel response = Execute<RolesAddedModel>(restRequest, out responsecode, null, true, nameof(AddUserRole));

            // The caches hold the signed-in user's own roles and permissions: a role added for
            // another user leaves them alone.
            if (userUniqueId != GetUserDetails(out _)?.userUniqueId)
                return;

            lock (m_cachedUserPermissions)
            {
                // Permissions change only when the POST returned a body and the project is already
                // cached. Uncached projects get the full set on their next fetch. New permission
                // names are parsed ignoring case, and duplicates are skipped.
                if (response != null && m_cachedUserPermissions.TryGetValue(projectId, out List<UserPermission> permissions))
                {
                    foreach (string rawPermission in response.newPermissions)
                    {
                        if (Enum.TryParse(rawPermission, true, out UserPermission permission) && !permissions.Contains(permission))
                        {
                            permissions.Add(permission);
                        }
                    }
                }
            }

            lock (m_cachedUserRoles)
            {
                // The role is added whether or not the POST returned a body, but only to a project
                // that is already cached.
                if (m_cachedUserRoles.TryGetValue(projectId, out List<UserRole> roles))
                {
                    if (!roles.Contains(userRole))
                    {
                        roles.Add(userRole);
                    }
                }
            }
        }
        
        /// <summary>
        /// Applies a roles-added event to the cached lists in place. Pairs for projects that are
        /// not cached are ignored, since those projects are fetched fresh later. Names that do not
        /// parse are skipped, and entries already present are not added twice.
        /// </summary>
        public void HandleRolesAdded(RolesAddedEvent e)
        {
            lock (m_cachedUserPermissions)
            {
                foreach (PermissionProjectPair permissionProjectPair in e.ProjectPermissionsAdded)
                {
                    if (m_cachedUserPermissions.TryGetValue(permissionProjectPair.ProjectId, out List<UserPermission> permissions) && Enum.TryParse(permissionProjectPair.PermissionName, true, out UserPermission permission) && !permissions.Contains(permission))
                    {
                        permissions.Add(permission);
                    }
                }
            }

            lock (m_cachedUserRoles)
            {
                foreach (RoleProjectPair roleProjectPair in e.ProjectRolesAdded)
                {
                    if (m_cachedUserRoles.TryGetValue(roleProjectPair.ProjectId, out List<UserRole> roles) && Enum.TryParse(roleProjectPair.RoleName, true, out UserRole role) && !roles.Contains(role))
                    {
                        roles.Add(role);
                    }
                }
            }
        }

        /// <summary>
        /// The mirror of HandleRolesAdded. List.Remove deletes one occurrence, which is enough
        /// because the shown code never inserts a duplicate. Removals for uncached projects or
        /// unknown names do nothing.
        /// </summary>
        public void HandleRolesRemoved(RolesRemovedEvent e)
        {
            lock (m_cachedUserPermissions)
            {
                foreach (PermissionProjectPair permissionProjectPair in e.ProjectPermissionsRemoved)
                {
                    if (m_cachedUserPermissions.TryGetValue(permissionProjectPair.ProjectId, out List<UserPermission> permissions) && Enum.TryParse(permissionProjectPair.PermissionName, true, out UserPermission permission) && permissions.Contains(permission))
                    {
                        permissions.Remove(permission);
                    }
                }
            }

            lock (m_cachedUserRoles)
            {
                foreach (RoleProjectPair roleProjectPair in e.ProjectRolesRemoved)
                {
                    if (m_cachedUserRoles.TryGetValue(roleProjectPair.ProjectId, out List<UserRole> roles) && Enum.TryParse(roleProjectPair.RoleName, true, out UserRole role) && roles.Contains(role))
                    {
                        roles.Remove(role);
                    }
                }
            }
        }

        /// <summary>
        /// Only MetrixFileType, ClientProvidedId and Resolution are copied into a fresh
        /// MetrixFileInfo, so any other member of the passed object is not sent.
        /// </summary>
        public void SetMetrixFileInfo(string projectId, string fileId, MetrixFileInfo metrixFileInfo, out int responsecode)
        {
            var restRequest = new RestRequest()
            {
                Method = Method.PUT,
                Resource = MetrixPutFileUriTemplate
            };
            AddUrlSegment(restRequest, "tenantId", TenantUniqueId, nameof(SetMetrixFileInfo));
            AddUrlSegment(restRequest, "projectId", projectId, nameof(SetMetrixFileInfo));
            AddUrlSegment(restRequest, "connectedFileId", fileId, nameof(SetMetrixFileInfo));
            restRequest.AddJsonBody(new MetrixFileInfo
            {
                MetrixFileType = metrixFileInfo.MetrixFileType,
                ClientProvidedId = metrixFileInfo.ClientProvidedId,
                Resolution = metrixFileInfo.Resolution
            });
            Execute(restRequest, out responsecode, null, true, nameof(SetMetrixFileInfo));
        }

        /// <summary>
        /// Links an estimated file and an actual file by their connected file ids. The tenant and
        /// project come from the path, and the pair comes from the body.
        /// </summary>
        public void SetMetrixCorrelatedFiles(string projectId, string fileIdEstimated, string fileIdActual, out int responsecode)
        {
            var restRequest = new RestRequest()
            {
                Method = Method.PUT,
                Resource = MetrixPutCorrelatedFilesUriTemplate
            };
            AddUrlSegment(restRequest, "tenantId", TenantUniqueId, nameof(SetMetrixCorrelatedFiles));
            AddUrlSegment(restRequest, "projectId", projectId, nameof(SetMetrixCorrelatedFiles));
            restRequest.AddJsonBody(new MetrixCorrelatedFilePair
            {
                EstimatedConnectedFileId = fileIdEstimated,
                ActualConnectedFileId = fileIdActual,
            });
            Execute(restRequest, out responsecode, null, true, nameof(SetMetrixCorrelatedFiles));
        }

        /// <summary>
        /// Removes a correlation by one connected file id.
        /// </summary>
        public void DeleteMetrixCorrelatedFiles(string projectId, string fileId, out int responsecode)
        {
            var restRequest = new RestRequest()
            {
                Method = Method.DELETE,
                Resource = MetrixDeleteCorrelatedFilesUriTemplate
            };
            AddUrlSegment(restRequest, "tenantId", TenantUniqueId, nameof(DeleteMetrixCorrelatedFiles));
            AddUrlSegment(restRequest, "projectId", projectId, nameof(DeleteMetrixCorrelatedFiles));
            AddUrlSegment(restRequest, "connectedFileId", fileId, nameof(DeleteMetrixCorrelatedFiles));
            Execute(restRequest, out responsecode, null, true, nameof(DeleteMetrixCorrelatedFiles));
        }

        /// <summary>
        /// The partition is passed as a query parameter.
        /// </summary>
        public MetrixFilesAndCorrelations GetMetrixFilesAndCorrelations(string projectId, string partition, out int responsecode)
        {
            var restRequest = new RestRequest()
            {
                Method = Method.GET,
                Resource = MetrixGetFilesAndCorrelationsUriTemplate
            };
            AddUrlSegment(restRequest, "tenantId", TenantUniqueId, nameof(GetMetrixFilesAndCorrelations));
            AddUrlSegment(restRequest, "projectId", projectId, nameof(GetMetrixFilesAndCorrelations));
            restRequest.AddQueryParameter("partition", partition);

            return Execute<MetrixFilesAndCorrelations>(restRequest, out responsecode, null, true, nameof(GetMetrixFilesAndCorrelations));
        }

        /// <summary>
        /// Sent with PUT even though it creates a quantity. The created measurement is read back
        /// from the response.
        /// </summary>
        public Measurement NewEstimatedQuantity(string projectId, string contractId, string postId, Measurement measurement, out int responsecode)
        {
            var restRequest = new RestRequest()
            {
                Method = Method.PUT,
                Resource = MetrixCreateEstimatedQuantityUriTemplate
            };
            AddUrlSegment(restRequest, "tenantId", TenantUniqueId, nameof(NewEstimatedQuantity));
            AddUrlSegment(restRequest, "projectId", projectId, nameof(NewEstimatedQuantity));
            AddUrlSegment(restRequest, "contractId", contractId, nameof(NewEstimatedQuantity));
            AddUrlSegment(restRequest, "postId", postId, nameof(NewEstimatedQuantity));
            // Only Chainage, Quantity and the item's ConnectedFileId are sent. measurement.Item
            // must not be null, because its ConnectedFileId is read.
            restRequest.AddJsonBody(new MetrixQuantity
            {
                Chainage = measurement.Chainage,
                Item = new EstimatedQuantityItem
                {
                    ConnectedFileId = measurement.Item.ConnectedFileId,
                },
                Quantity = measurement.Quantity,
            });

            return Execute<Measurement>(restRequest, out responsecode, null, true, nameof(NewEstimatedQuantity));
        }

        /// <summary>
        /// Deletes every estimated quantity tied to one connected file.
        /// </summary>
        public void DeleteEstimatedQuantities(string projectId, string fileId, out int responsecode)
        {
            var restRequest = new RestRequest()
            {
                Method = Method.DELETE,
                Resource = MetrixDeleteEstimatedQuantitiesUriTemplate
            };
            AddUrlSegment(restRequest, "tenantId", TenantUniqueId, nameof(DeleteEstimatedQuantities));
            AddUrlSegment(restRequest, "projectId", projectId, nameof(DeleteEstimatedQuantities));
            AddUrlSegment(restRequest, "connectedFileId", fileId, nameof(DeleteEstimatedQuantities));
            Execute(restRequest, out responsecode, null, true, nameof(DeleteEstimatedQuantities));
        }

        /// <summary>
        /// Returns all estimated quantities in the project, with no filter.
        /// </summary>
        public List<Measurement> GetEstimatedQuantities(string projectId, out int responsecode)
        {
            var restRequest = new RestRequest()
            {
                Method = Method.GET,
                Resource = MetrixGetEstimatedQuantitiesUriTemplate
            };
            AddUrlSegment(restRequest, "tenantId", TenantUniqueId, nameof(GetEstimatedQuantities));
            AddUrlSegment(restRequest, "projectId", projectId, nameof(GetEstimatedQuantities));
            return Execute<List<Measurement>>(restRequest, out responsecode, null, true, nameof(GetEstimatedQuantities));
        }

        /// <summary>
        /// Follows NewEstimatedQuantity, using the actual route instead.
        /// </summary>
        public Measurement NewActualQuantity(string projectId, string contractId, string postId, Measurement measurement, out int responsecode)
        {
            var restRequest = new RestRequest()
            {
                Method = Method.PUT,
                Resource = MetrixCreateActualQuantityUriTemplate
            };
            AddUrlSegment(restRequest, "tenantId", TenantUniqueId, nameof(NewActualQuantity));
            AddUrlSegment(restRequest, "projectId", projectId, nameof(NewActualQuantity));
            AddUrlSegment(restRequest, "contractId", contractId, nameof(NewActualQuantity));
            AddUrlSegment(restRequest, "postId", postId, nameof(NewActualQuantity));
            // Builds the same body shape as the estimated case, including an EstimatedQuantityItem
            // for the item, and has the same requirement that measurement.Item is not null.
            restRequest.AddJsonBody(new MetrixQuantity
            {
                Chainage = measurement.Chainage,
                Item = new EstimatedQuantityItem
                {
                    ConnectedFileId = measurement.Item.ConnectedFileId,
                },
                Quantity = measurement.Quantity,
            });

            return Execute<Measurement>(restRequest, out responsecode, null, true, nameof(NewActualQuantity));
        }

        /// <summary>
        /// Deletes every actual quantity tied to one connected file.
        /// </summary>
        public void DeleteActualQuantities(string projectId, string fileId, out int responsecode)
        {
            var restRequest = new RestRequest()
            {
                Method = Method.DELETE,
                Resource = MetrixDeleteActualQuantitiesUriTemplate
            };
            AddUrlSegment(restRequest, "tenantId", TenantUniqueId, nameof(DeleteActualQuantities));
            AddUrlSegment(restRequest, "projectId", projectId, nameof(DeleteActualQuantities));
            AddUrlSegment(restRequest, "connectedFileId", fileId, nameof(DeleteActualQuantities));
            Execute(restRequest, out responsecode, null, true, nameof(DeleteActualQuantities));
        }

        /// <summary>
        /// Returns all actual quantities in the project, with no filter.
        /// </summary>
        public List<Measurement> GetActualQuantities(string projectId, out int responsecode)
        {
            var restRequest = new RestRequest()
            {
                Method = Method.GET,
                Resource = MetrixGetActualQuantitiesUriTemplate
            };
            AddUrlSegment(restRequest, "tenantId", TenantUniqueId, nameof(GetActualQuantities));
            AddUrlSegment(restRequest, "projectId", projectId, nameof(GetActualQuantities));
            return Execute<List<Measurement>>(restRequest, out responsecode, null, true, nameof(GetActualQuantities));
        }

        /// <summary>
        /// Uploads the model geometries for one connected file together with its revision number
        /// and checksum.
        /// </summary>
        public void PutMetrixModel(List<MetrixModelGeometry> metrixModelGeometries, string projectId, string fileId, int fileRevision, string checksum, int epsgId, out int responsecode)
        {
            var restRequest = new RestRequest()
            {
                Method = Method.PUT,
                Resource = MetrixModelGeometryUriTemplate
            };
            AddUrlSegment(restRequest, "tenantId", TenantUniqueId, nameof(PutMetrixModel));
            AddUrlSegment(restRequest, "projectId", projectId, nameof(PutMetrixModel));
            AddUrlSegment(restRequest, "connectedFileId", fileId, nameof(PutMetrixModel));
            // The checksum goes into ETag, and the coordinate system is sent as an EPSG code
            // string. For example, epsgId 4326 gives Crs "EPSG:4326".
            restRequest.AddJsonBody(new MetrixModel
            {
                Model = metrixModelGeometries,
                Revision = fileRevision,
                ETag = checksum,
                Crs = "EPSG:" + epsgId.ToString(),
            });

            Execute(restRequest, out responsecode, null, true, nameof(PutMetrixModel));
        }

        /// <summary>
        /// Uploads geometry for one estimated measurement, building the same MetrixModel body as
        /// PutMetrixModel.
        /// </summary>
        public void PutEstimatedQuantityGeometry(List<MetrixModelGeometry> metrixModelGeometries, string projectId, string contractId, string postId, string estimatedMeasurementId, int fileRevision, string checksum, int epsgId, out int responsecode)
        {
            var restRequest = new RestRequest()
            {
                Method = Method.PUT,
                Resource = MetrixCreateEstimatedQuantityGeometryUriTemplate
            };
            AddUrlSegment(restRequest, "tenantId", TenantUniqueId, nameof(PutEstimatedQuantityGeometry));
            AddUrlSegment(restRequest, "projectId", projectId, nameof(PutEstimatedQuantityGeometry));
            AddUrlSegment(restRequest, "contractId", contractId, nameof(PutEstimatedQuantityGeometry));
            AddUrlSegment(restRequest, "postId", postId, nameof(PutEstimatedQuantityGeometry));
            AddUrlSegment(restRequest, "estimatedMeasurementId", estimatedMeasurementId, nameof(PutEstimatedQuantityGeometry));
            restRequest.AddJsonBody(new MetrixModel
            {
                Model = metrixModelGeometries,
                Revision = fileRevision,
                ETag = checksum,
                Crs = "EPSG:" + epsgId.ToString()
            });

            Execute(restRequest, out responsecode, null, true, nameof(PutEstimatedQuantityGeometry));
        }

        /// <summary>
        /// Reads the geometry revision stored for one estimated measurement.
        /// </summary>
        public MetrixModelRevision GetEstimatedQuantityGeometryRevision(string projectId, string contractId, string postId, string estimatedMeasurementId, out int responsecode)
        {
            var restRequest = new RestRequest()
            {
                Method = Method.GET,
                Resource = MetrixGetEstimatedQuantityGeometryRevisionUriTemplate
            };
            AddUrlSegment(restRequest, "tenantId", TenantUniqueId, nameof(GetEstimatedQuantityGeometryRevision));
            AddUrlSegment(restRequest, "projectId", projectId, nameof(GetEstimatedQuantityGeometryRevision));
            AddUrlSegment(restRequest, "contractId", contractId, nameof(GetEstimatedQuantityGeometryRevision));
            AddUrlSegment(restRequest, "postId", postId, nameof(GetEstimatedQuantityGeometryRevision));
            AddUrlSegment(restRequest, "estimatedMeasurementId", estimatedMeasurementId, nameof(GetEstimatedQuantityGeometryRevision));

            return Execute<MetrixModelRevision>(restRequest, out responsecode, null, true, nameof(GetEstimatedQuantityGeometryRevision));
        }

        /// <summary>
        /// Reads the geometry revision stored for one actual measurement.
        /// </summary>
        public MetrixModelRevision GetActualQuantityGeometryRevision(string projectId, string contractId, string postId, string actualMeasurementId, out int responsecode)
        {
            var restRequest = new RestRequest()
            {
                Method = Method.GET,
                Resource = MetrixGetActualQuantityGeometryRevisionUriTemplate
            };
            AddUrlSegment(restRequest, "tenantId", TenantUniqueId, nameof(GetActualQuantityGeometryRevision));
            AddUrlSegment(restRequest, "projectId", projectId, nameof(GetActualQuantityGeometryRevision));
            AddUrlSegment(restRequest, "contractId", contractId, nameof(GetActualQuantityGeometryRevision));
            AddUrlSegment(restRequest, "postId", postId, nameof(GetActualQuantityGeometryRevision));
            AddUrlSegment(restRequest, "actualMeasurementId", actualMeasurementId, nameof(GetActualQuantityGeometryRevision));

            return Execute<MetrixModelRevision>(restRequest, out responsecode, null, true, nameof(GetActualQuantityGeometryRevision));
        }

        /// <summary>
        /// The actual-quantity version of PutEstimatedQuantityGeometry, with the same body and the
        /// same Crs rule.
        /// </summary>
        public void PutActualQuantityGeometry(List<MetrixModelGeometry> metrixModelGeometries, string projectId, string contractId, string postId, string actualMeasurementId, int fileRevision, string checksum, int epsgId, out int responsecode)
        {
            var restRequest = new RestRequest()
            {
                Method = Method.PUT,
                Resource = MetrixCreateActualQuantityGeometryUriTemplate
            };
            AddUrlSegment(restRequest, "tenantId", TenantUniqueId, nameof(PutActualQuantityGeometry));
            AddUrlSegment(restRequest, "projectId", projectId, nameof(PutActualQuantityGeometry));
            AddUrlSegment(restRequest, "contractId", contractId, nameof(PutActualQuantityGeometry));
            AddUrlSegment(restRequest, "postId", postId, nameof(PutActualQuantityGeometry));
            AddUrlSegment(restRequest, "actualMeasurementId", actualMeasurementId, nameof(PutActualQuantityGeometry));
            restRequest.AddJsonBody(new MetrixModel
            {
                Model = metrixModelGeometries,
                Revision = fileRevision,
                ETag = checksum,
                Crs = "EPSG:" + epsgId.ToString()
            });

            Execute(restRequest, out responsecode, null, true, nameof(PutActualQuantityGeometry));
        }

        /// <summary>
        /// Uses the same route as PutMetrixModel, and the DELETE method removes the file's model.
        /// </summary>
        public void DeleteMetrixModel(string projectId, string fileId, out int responsecode)
        {
            RestRequest restRequest = new RestRequest()
            {
                Method = Method.DELETE,
                Resource = MetrixModelGeometryUriTemplate
            };
            AddUrlSegment(restRequest, "tenantId", TenantUniqueId, nameof(DeleteMetrixModel));
            AddUrlSegment(restRequest, "projectId", projectId, nameof(DeleteMetrixModel));
            AddUrlSegment(restRequest, "connectedFileId", fileId, nameof(DeleteMetrixModel));
            Execute(restRequest, out responsecode, null, true, nameof(DeleteMetrixModel));
        }

        /// <summary>
        /// Reads the revision stored for a file's model.
        /// </summary>
        public MetrixModelRevision GetMetrixModelRevision(string projectId, string fileId, out int responsecode)
        {
            RestRequest restRequest = new RestRequest()
            {
                Method = Method.GET,
                Resource = MetrixGetModelRevisionUriTemplate
            };
            AddUrlSegment(restRequest, "tenantId", TenantUniqueId, nameof(GetMetrixModelRevision));
            AddUrlSegment(restRequest, "projectId", projectId, nameof(GetMetrixModelRevision));
            AddUrlSegment(restRequest, "connectedFileId", fileId, nameof(GetMetrixModelRevision));

            return Execute<MetrixModelRevision>(restRequest, out responsecode, null, true, nameof(GetMetrixModelRevision));
        }

        /// <summary>
        /// Reads historical actual quantities for one file within a contract and post.
        /// </summary>
        public HistoricalQuantities GetActualHistoricalQuantities(string projectId, string contractId, string postId, string fileId, out int responsecode)
        {
            RestRequest restRequest = new RestRequest()
            {
                Method = Method.GET,
                Resource = MetrixGetActualHistoricalQuantitiesUriTemplate
            };
            AddUrlSegment(restRequest, "tenantId", TenantUniqueId, nameof(GetActualHistoricalQuantities));
            AddUrlSegment(restRequest, "projectId", projectId, nameof(GetActualHistoricalQuantities));
            AddUrlSegment(restRequest, "contractId", contractId, nameof(GetActualHistoricalQuantities));
            AddUrlSegment(restRequest, "postId", postId, nameof(GetActualHistoricalQuantities));
            AddUrlSegment(restRequest, "connectedFileId", fileId, nameof(GetActualHistoricalQuantities));

            return Execute<HistoricalQuantities>(restRequest, out responsecode, null, true, nameof(GetActualHistoricalQuantities));
        }

        /// <summary>
        /// historicalQuantityId fills the {historicalActualMeasurementId} segment.
        /// </summary>
        public void DeleteActualHistoricalQuantity(string projectId, string contractId, string postId, string historicalQuantityId, out int responsecode)
        {
            RestRequest restRequest = new RestRequest()
            {
                Method = Method.DELETE,
                Resource = MetrixDeleteActualHistoricalQuantityUriTemplate
            };
            AddUrlSegment(restRequest, "tenantId", TenantUniqueId, nameof(DeleteActualHistoricalQuantity));
            AddUrlSegment(restRequest, "projectId", projectId, nameof(DeleteActualHistoricalQuantity));
            AddUrlSegment(restRequest, "contractId", contractId, nameof(DeleteActualHistoricalQuantity));
            AddUrlSegment(restRequest, "postId", postId, nameof(DeleteActualHistoricalQuantity));
            AddUrlSegment(restRequest, "historicalActualMeasurementId", historicalQuantityId, nameof(DeleteActualHistoricalQuantity));

            Execute(restRequest, out responsecode, null, true, nameof(DeleteActualHistoricalQuantity));
        }
    }
}
