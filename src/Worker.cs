/*
 * MemStorage keeps each project's ProAdmData in memory, backed by an indented JSON file in the
 * working directory, and separately holds a 15-second cache of measurement proposals for one
 * project at a time. ProAdmIntegration is a static facade: its static constructor builds one
 * ProAdmWorkerClass from the configured projects API URL, and every public method forwards to that
 * shared worker. Many wrappers return the worker's own response code, but the load, save, show and
 * post-listing wrappers set 200 without checking anything. The facade's static constructor also
 * registers a process-exit handler, so the worker's SignalR connection is closed when the process
 * ends.
 */
using Newtonsoft.Json;
using OpenIdConnect.AuthHelper;
using TerProAdmModule.ApiModels;
using RestSharp;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.IO;
using System.Linq;
using System.Reflection;
using TerProAdmModule.Models;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;
using TerProAdmModule.Utils;
using TerTelemetry;
using System.Runtime.CompilerServices;
using Microsoft.AspNetCore.SignalR.Client;

namespace TerProAdmModule
{
    /// <summary>
    /// Process-wide singleton: the constructor is private, so Instance is the only object, and all
    /// callers share its three dictionaries.
    /// </summary>
    public class MemStorage
    {
        /// <summary>
        /// Created by the static field initializer, so the dictionaries exist before any caller can
        /// reach Instance.
        /// </summary>
        public static readonly MemStorage Instance = new MemStorage();
        private MemStorage()
        {
            _data = new Dictionary<string, ProAdmData>();
            _measurementProposals = new Dictionary<string, Measurement>();
            _measurementProposalsCacheAge = new Dictionary<string, DateTime>();
        }

        /// <summary>
        /// Replaces whatever is held in memory for the project, so changes stored with UpdateData
        /// but not yet saved are discarded.
        /// </summary>
        public void LoadFromFile(string projectId)
        {
            _data[projectId] = ReadProAdmDataFromFile(projectId);
        }

        public void SaveToFile(string projectId)
        {
            // If the project has never been loaded, it is read first. Saving an untouched project
            // therefore rewrites its file with its own contents, or writes a fresh empty
            // ProAdmData when no file exists yet.
            if (!_data.ContainsKey(projectId))
            {
                LoadFromFile(projectId);
            }
            var json = JsonConvert.SerializeObject(_data[projectId], Newtonsoft.Json.Formatting.Indented);
            // GetFileName returns a bare name, so the file is written to the process's current
            // working directory, and any existing file is overwritten.
            File.WriteAllText(GetFileName(projectId), json);
        }

        /// <summary>
        /// Changes only the in-memory copy. Nothing reaches disk until SaveToFile is called for the
        /// same project.
        /// </summary>
        public void UpdateData(string projectId, ProAdmData data)
        {
            _data[projectId] = data;
        }

        /// <summary>
        /// Loads lazily on first access. boForceRead rereads the file and drops any unsaved
        /// in-memory changes, so callers that set it must save first if they want to keep edits.
        /// </summary>
        public ProAdmData GetData(string projectId, bool boForceRead = false)
        {
            if (boForceRead || !_data.ContainsKey(projectId)) LoadFromFile(projectId);

            return _data[projectId];
        }

        private ProAdmData ReadProAdmDataFromFile(string projectId)
        {
            string file = GetFileName(projectId);

            // A missing file is not an error: a new ProAdmData is built around a Project that
            // carries only the id, and it is kept in memory without being written to disk.
            if (File.Exists(file))
            {
                var json = File.ReadAllText(file);
                // A file whose JSON is the literal null gives a null result here, and the next
                // call then throws a NullReferenceException.
                var data = JsonConvert.DeserializeObject<ProAdmData>(json);
                // Only data read from a file goes through UpdateContractPostNodes; the freshly
                // created ProAdmData in the else branch does not.
                data.UpdateContractPostNodes();
                return data;
            }
            else
                return new ProAdmData(new ApiModels.Project() { Id = projectId }); //create from zero

        }
        public string GetFileName(string projId)
        {
            // For example, project id "p42" gives "Quantities2_p42.json". A null id concatenates
            // as empty, giving "Quantities2_.json".
            return "Quantities2_" + projId + ".json";
        }

        /// <summary>
        /// Both dictionaries are cleared first, so the cache holds proposals for one project only.
        /// Caching project B makes project A's entry invalid immediately. Proposals with a null Id
        /// are skipped. When two proposals share an Id, the later one in the list wins.
        /// </summary>
        public void CacheMeasurementProposals(string projectId, IList<Measurement> proposals)
        {
            _measurementProposals.Clear();
            _measurementProposalsCacheAge.Clear();
            foreach (var proposal in proposals)
            {
                if (proposal.Id != null)
                    _measurementProposals[proposal.Id] = proposal;
            }

            // The timestamp is set even for an empty list, so an empty result still counts as a
            // valid cache for 15 seconds.
            _measurementProposalsCacheAge[projectId] = DateTime.Now;
        }

        /// <summary>
        /// Looks up by proposal id alone. It checks neither the project nor the cache age, so
        /// callers should test IsMeasurementProposalCacheValid first if stale data matters. It
        /// returns null when the id is absent.
        /// </summary>
        public Measurement GetMeasurementProposal(string measurementProposalId)
        {
            if (!_measurementProposals.ContainsKey(measurementProposalId))
                return null;

            return _measurementProposals[measurementProposalId];
        }

        /// <summary>
        /// Valid while the project's proposals are younger than CacheAgeInSeconds.
        /// </summary>
        public bool IsMeasurementProposalCacheValid(string projectId)
        {
            // Worked example: if proposals were cached at 10:00:00, a check at 10:00:14 uses the
            // cutoff 09:59:59 and the cache is valid. A check at 10:00:16 uses 10:00:01 and it is
            // not. Because the comparison is strict, exactly 15 seconds old is already invalid.
            // The check uses local DateTime.Now, so a clock change shifts the window.
            return _measurementProposalsCacheAge.TryGetValue(projectId, out DateTime cachedAt) && cachedAt > DateTime.Now.AddSeconds(-CacheAgeInSeconds);
        }

        private readonly Dictionary<string, ProAdmData> _data;
        private readonly Dictionary<string, Measurement> _measurementProposals;
        private readonly Dictionary<string, DateTime> _measurementProposalsCacheAge;
        /// <summary>
        /// The lifetime, in seconds, used by IsMeasurementProposalCacheValid.
        /// </summary>
        private const int CacheAgeInSeconds = 15;
    }

    /// <summary>
    /// Stateless entry point: each call goes through the single _worker, so every caller shares
    /// that worker's state (current project, login, cached data).
    /// </summary>
    public static class ProAdmIntegration
    {
        /// <summary>
        /// The runtime runs this once, before the first use of any ProAdmIntegration member, so no
        /// caller can reach _worker before it is constructed.
        /// </summary>
        static ProAdmIntegration()
        {
            _worker = new ProAdmWorkerClass(TerProAdmModule.Utils.TerSettings.ProjectsApiUrl);

            TerLogger.Logger.Info($"Initialized TerProAdmModule version " + Assembly.GetExecutingAssembly().GetName().Version);

            // The handler captures the static worker and closes its SignalR connection during
            // process shutdown. Nothing is cleaned up if the process is killed before ProcessExit
            // fires.
            AppDomain.CurrentDomain.ProcessExit += (s, e) =>
            {
                _worker.CloseSignalRConnection();
            };
        }

        public static void SetCallbacks(HelpAction helpCallback)
        {
            _worker.SetCallbacks(helpCallback);
        }

        /// <summary>
        /// The formatting culture is always forced to "en", while the UI culture follows the
        /// language argument. The block runs when either one differs. For example, culture "en"
        /// with UI "de" and language "de" skips it; UI "fr" with language "de" runs it.
        /// </summary>
        public static void SetCurrentAppLanguage(string language)
        {
            if ((System.Threading.Thread.CurrentThread.CurrentCulture.Name != "en") ||
                (System.Threading.Thread.CurrentThread.CurrentUICulture.Name != language))
            {
                try
                {
                    // "en" is switched first. If the next constructor throws
                    // CultureNotFoundException for an unknown language, the formatting culture
                    // stays "en" while the UI culture keeps its old value.
                    var newCulture = new System.Globalization.CultureInfo("en");
                    var oldCulture = System.Threading.Thread.CurrentThread.CurrentCulture;
                    System.Threading.Thread.CurrentThread.CurrentCulture = newCulture;
                    TerLogger.Logger.Info("Current Culture updated " + oldCulture.Name + " -> " + newCulture.Name);

                    // A null language makes this constructor throw ArgumentNullException, which is
                    // not caught here.
                    var newUICulture = new System.Globalization.CultureInfo(language);
                    var oldUICulture = System.Threading.Thread.CurrentThread.CurrentUICulture;
                    // Only the calling thread's cultures change, so other threads keep their own
                    // settings.
                    System.Threading.Thread.CurrentThread.CurrentUICulture = newUICulture;
                    TerLogger.Logger.Info("Current UI Culture updated " + oldUICulture.Name + " -> " + newUICulture.Name);
                }
                catch (System.Globalization.CultureNotFoundException ex)
                {
                    TerLogger.Logger.Error("SetCurrentAppLanguage", ex);
                    Telemetry.TrackException("SetCurrentAppLanguage", ex);
                }
            }

        }

        #region interface

        /// <summary>
        /// Hands out the shared worker itself, so anything done through it affects every other
        /// facade call.
        /// </summary>
        public static ProAdmWorkerClass GetWorker()
        {
            return _worker;
        }

        //Login
        public static string GetLoggedInUser(out int responsecode)
        {
            // Takes only userPrincipalName from the worker's user details. The response code comes
            // from the worker.
            return _worker.GetUserDetails(out responsecode).userPrincipalName;
        }

        //Measurement
        public static List<Measurement> GetMeasurementProposals(string projectId, List<ApiModels.ApprovalStatus> approvalStatuses, out int responsecode)
        {
            return _worker.GetMeasurements(projectId, approvalStatuses, out responsecode);
        }

        public static Measurement GetMeasurementProposalByID(string projectId, string contractId, string postId, string measurementId, out int responsecode)
        {
            return _worker.GetMeasurement(projectId, contractId, postId, measurementId, out responsecode);
        }
        public static List<MeasurementsSummary> GetMeasurementProposalsSummaries(string projectId, ApiModels.ApprovalStatus approvalStatus, DateTime newCommentsDate, out int responsecode)
        {
            return _worker.GetMeasurementsSummaries(projectId, approvalStatus, newCommentsDate, out responsecode);
        }
        public static List<MeasurementItemFileTotal> GetMeasurementItemsFileTotal(string projectId, out int responsecode)
        {
            return _worker.GetMeasurementItemsFileTotal(projectId, out responsecode);
        }

        /// <summary>
        /// The response code is set to 200 unconditionally; ShowMeasurements gives no status back.
        /// </summary>
        public static void ShowMeasurementProposals(string projectId, string contractId, string postId, bool approved, out int responsecode)
        {
            _worker.ShowMeasurements(projectId, contractId, postId, approved);
            responsecode = 200; //assume success
        }

        public static void GetMeasurementProposalDetails(string projectId, string proposalId, out bool hasComments, out bool hasAttachments, out ApiModels.ApprovalStatus approvalStatus, out int responsecode)
        {
            _worker.GetMeasurementDetails(projectId, proposalId, out hasComments, out hasAttachments, out approvalStatus, out responsecode);
        }

        public static void InvalidateMeasurementProposalsCache()
        {
            // API requests are enabled again before the cache is invalidated, so the next proposal
            // query can reach the server.
            _worker.EnableApiRequests();
            _worker.InvalidateMeasurementProposalsCache();
        }

        public static string GetPostDataFileName(string projectId)
        {
            return _worker.GetPostDataFileName(projectId);
        }

        /// <summary>
        /// Does the same thing as LoadProject: both call LoadData and report 200 without checking
        /// the outcome.
        /// </summary>
        public static void LoadPosts(string projectId, out int responsecode)
        {
            _worker.LoadData(projectId);
            responsecode = 200; //assume success
        }

        public static void SavePosts(string projectId, out int responsecode)
        {
            // Does the same thing as SaveProject. Any exception from SaveData propagates before
            // responsecode is set.
            _worker.SaveData(projectId);
            responsecode = 200; //assume success
        }

        public static List<ApiModels.Post> GetPosts(string projectId, string contractId, out int responsecode)
        {
            return _worker.GetPosts(projectId, contractId, out responsecode);
        }

        public static ContractMeta GetContracts(string projectId, out int responsecode)
        {
            return _worker.GetContracts(projectId, out responsecode);
        }

        public static List<ContractPost> GetAllPosts(string projectId, bool forceReRead, out int responsecode)
        {
            // The worker takes the flag before the project id, the reverse of this method's
            // parameter order.
            var list = _worker.GetAllPosts(forceReRead, projectId);
            responsecode = 200; // Success
            return list;
        }
        public static List<ContractPost> GetVisiblePosts(string projectId, out int responsecode)
        {
            var list = _worker.GetVisiblePosts(projectId);
            responsecode = 200; // Success
            return list;
        }
        public static int GetPostCount(string projectId)
        {
            return _worker.GetPostCount(projectId);
        }

        #region Project

        public static void LoadProject(string projectId, out int responsecode)
        {
            _worker.LoadData(projectId);
            responsecode = 200; //assume success
        }

        public static void SaveProject(string projectId, out int responsecode)
        {
            _worker.SaveData(projectId);
            responsecode = 200; //assume success
        }

        /// <summary>
        /// Returns false instead of throwing when no worker exists; otherwise it returns the
        /// worker's result.
        /// </summary>
        public static bool SetProject(string projectId)
        {
            if (_worker != null)
            {
                return _worker.SetProject(projectId);
            }
            return false;
        }

        /// <summary>
        /// Does nothing when no worker exists.
        /// </summary>
        public static void CloseProject()
        {
            if (_worker != null)
            {
                _worker.CloseProject();
            }
        }

        public static List<ApiModels.Project> GetProjects(out int responsecode)
        {
            return _worker.GetProjects(out responsecode);
        }

        public static List<ApiModels.Contract> GetPostsMeta(string projectId, out int responsecode)
        {
            return _worker.GetPostsMeta(projectId, out responsecode);
        }

        public static ApiModels.Project GetProjectByID(string id, out int responsecode)
        {
            return _worker.GetProject(id, out responsecode);
        }

        #endregion

        public static Measurement NewMeasurementProposal(Measurement measurement, string projectId, string contractId, string postId, out int responsecode)
        {
            return _worker.NewMeasurement(measurement, projectId, contractId, postId, out responsecode);
        }

        #region MeasurementProposal

        public static void NewMeasurementProposalApproval(string measurementProposalApproval, string projectId, string postId, string id, out int responsecode)
        {
            _worker.NewMeasurementApproval(measurementProposalApproval, projectId, postId, id, out responsecode);
        }

        public static void NewMeasurementProposalComment(Comment comment, string projectId, string postId, string id, out int responsecode)
        {
            _worker.NewMeasurementComment(comment, projectId, postId, id, out responsecode);
        }

        public static void NewMeasurementProposalAttachment(Attachment attachment, string ProjectID, string ContractID, string PostID, string id, out int responsecode)
        {
            _worker.NewMeasurementAttachment(attachment, ProjectID, ContractID, PostID, id, out responsecode);
        }
        #endregion

        #region dialogs
        public static bool ShowManageContractPostsDialog(string projectId, string contractId)
        {
            return _worker.ShowManageContractPostsDialog(projectId, contractId);
        }

        public static void ShowContractPostInfo(string projectId, string postId)
        {
            _worker.ShowContractPostInfo(projectId, postId);
        }

        public static string SaveAttachment(string filename, string projectId, out int responsecode)
        {
            return _worker.SaveAttachment(filename, projectId, out responsecode);
        }
        #endregion

        //Auth
        public static void Login(string userName, string tenantId, out int responsecode)
        {
            _worker.Login(userName, tenantId, out responsecode);
        }

        /// <summary>
        /// Both outputs start as empty strings and are passed by ref, so the worker reads these
        /// values and may overwrite them. A caller that gets empty strings back cannot tell whether
        /// the worker left them unchanged.
        /// </summary>
        public static void GetBearerToken(bool forceDialog, out string userName, out string tenantUniqueId)
        {
            userName = "";
            tenantUniqueId = "";
            _worker.GetBearerToken(forceDialog, ref userName, ref tenantUniqueId);
        }

        public static bool IsLoggedIn()
        {
            return _worker.IsLoggedIn();
        }

        public static void Logout()
        {
            // The on-disk token cache is deleted before the worker logs out, so a later login
            // cannot reuse cached credentials from that file.
            if (File.Exists(Auth.CacheFile))
            {
                File.Delete(Auth.CacheFile);
            }
            _worker.Logout();
        }

        public static List<Tenant> GetTenants(string userName, string providerTenantId, out int responsecode)
        {
            return _worker.GetTenants(userName, providerTenantId, out responsecode);
        }

        public static string GetTemporaryUrl(string uri, out int responsecode)
        {
            return _worker.GetTemporaryUrl(uri, out responsecode);
        }

        public static List<UserPermission> GetUserPermissions(string ProjectID, out int responsecode)
        {
            return _worker.GetUserPermissions(ProjectID, out responsecode);
        }


        public static List<UserRole> GetUserRoles(string ProjectID, out int responsecode)
        {
            return _worker.GetUserRoles(ProjectID, out responsecode);
        }

        public static void AddUserRole(string ProjectID, UserRole role, out int responsecode)
        {
            _worker.AddUserRole(ProjectID, role, out responsecode);
        }


        /// <summary>
        /// Forwards both the public file id and the internal file id unchanged; the worker decides
        /// how each is used.
        /// </summary>
        public static void DeleteAllMeasurementsForFileId(string projectId, string fileId, string fileIdInternal, out int responsecode)
        {
            _worker.DeleteAllMeasurementsForFileId(projectId, fileId, fileIdInternal, out responsecode);
        }

        public static void DeleteMeasurementProposal(string ProjectID, string ContractId, string PostID, string MeasurementId, out int responsecode)
        {
            _worker.DeleteMeasurement(ProjectID, ContractId, PostID, MeasurementId, out responsecode);
        }

        /// <summary>
        /// Sets the tenant on the shared worker, so later calls from any caller use this tenant.
        /// </summary>
        public static void SetTenantUniqueId(string tenantUniqueId)
        {
            _worker.SetTenantUniqueId(tenantUniqueId);
        }

        public static ApiModels.Project GetContractProject(string id, out int responsecode)
        {
            return _worker.GetContractProject(id, out responsecode);
        }

        public static List<ApplicationModule> GetModules(string ProjectID, out int responsecode)
        {
            return _worker.GetModules(ProjectID, out responsecode);
        }

        //Metrix 
        public static void SetMetrixFileInfo(string projectId, string fileId, ApiModels.MetrixFileInfo metrixFileInfo, out int responsecode)
        {
            _worker.SetMetrixFileInfo(projectId, fileId, metrixFileInfo, out responsecode);
        }

        public static ApiModels.MetrixFileInfo GetMetrixFileInfo(string projectId, string partition, string fileId, out int responsecode)
        {
            return _worker.GetMetrixFileInfo(projectId, partition, fileId, out responsecode);
        }

        public static string GetMetrixCorrelatedFileId(string projectId, string partition, string fileId, out int responsecode)
        {
            return _worker.GetMetrixCorrelatedFileId(projectId, partition, fileId, out responsecode);
        }
        public static void SetMetrixCorrelatedFiles(string projectId, string fileIdEstimated, string fileIdActual, out int responsecode)
        {
            _worker.SetMetrixCorrelatedFiles(projectId, fileIdEstimated, fileIdActual, out responsecode);
        }

        public static void DeleteMetrixCorrelatedFiles(string projectId, string fileId, out int responsecode)
        {
            _worker.DeleteMetrixCorrelatedFiles(projectId, fileId, out responsecode);
        }

        public static List<ApiModels.MetrixCorrelation> GetMetrixCorrelations(string projectId, string partition, out int responsecode)
        {
            return _worker.GetMetrixCorrelations(projectId, partition, out responsecode);
        }

        public static Measurement NewEstimatedQuantity(string projectId, string contractId, string postId, Measurement measurement, out int responsecode)
        {
            return _worker.NewEstimatedQuantity(projectId, contractId, postId, measurement, out responsecode);
        }

        public static void DeleteEstimatedQuantities(string projectId, string fileId, out int responsecode)
        {
            _worker.DeleteEstimatedQuantities(projectId, fileId, out responsecode);
        }

        public static List<Measurement> GetEstimatedQuantities(string projectId, out int responsecode)
        {
            return _worker.GetEstimatedQuantities(projectId, out responsecode);
        }

        public static Measurement NewActualQuantity(string projectId, string contractId, string postId, Measurement measurement, out int responsecode)
        {
            return _worker.NewActualQuantity(projectId, contractId, postId, measurement, out responsecode);
        }

        public static void DeleteActualQuantities(string projectId, string fileId, out int responsecode)
        {
            _worker.DeleteActualQuantities(projectId, fileId, out responsecode);
        }

        public static List<Measurement> GetActualQuantities(string projectId, out int responsecode)
        {
            return _worker.GetActualQuantities(projectId, out responsecode);
        }

        public static List<HistoricalQuantity> GetActualHistoricalQuantities(string projectId, string contractId, string postId, string fileId, out int responsecode)
        {
            return _worker.GetActualHistoricalQuantities(projectId, contractId, postId, fileId, out responsecode);
        }

        public static void DeleteActualHistoricalQuantity(string projectId, string contractId, string postId, string historicalQuantityId, out int responsecode)
        {
            _worker.DeleteActualHistoricalQuantity(projectId, contractId, postId, historicalQuantityId, out responsecode);
        }

        /// <summary>
        /// The geometry list, file revision, checksum and EPSG code are passed to the worker
        /// unchanged.
        /// </summary>
        public static void PutMetrixModel(List<MetrixModelGeometry> metrixModelGeometries, string projectId, string fileId, int fileRevision, string checksum, int epsgId, out int responsecode)
        {
            _worker.PutMetrixModel(metrixModelGeometries, projectId, fileId, fileRevision, checksum, epsgId, out responsecode);
        }

        /// <summary>
        /// Same parameters as PutMetrixModel, plus the contract, the post and the estimated
        /// measurement that the geometry belongs to.
        /// </summary>
        public static void PutEstimatedQuantityGeometry(List<MetrixModelGeometry> metrixModelGeometries, string projectId, string contractId, string postId, string estimatedMeasurementId, int fileRevision, string checksum, int epsgId, out int responsecode)
        {
            _worker.PutEstimatedQuantityGeometry(metrixModelGeometries, projectId, contractId, postId, estimatedMeasurementId, fileRevision, checksum, epsgId, out responsecode);
        }

        public static void PutActualQuantityGeometry(List<MetrixModelGeometry> metrixModelGeometries, string projectId, string contractId, string postId, string actualMeasurementId, int fileRevision, string checksum, int epsgId, out int responsecode)
        {
            _worker.PutActualQuantityGeometry(metrixModelGeometries, projectId, contractId, postId, actualMeasurementId, fileRevision, checksum, epsgId, out responsecode);
        }

        /// <summary>
        /// Returns the stored revision for an estimated quantity's geometry. Callers can compare it
        /// with their own file revision or checksum before calling PutEstimatedQuantityGeometry
        /// again.
        /// </summary>
        public static MetrixModelRevision GetEstimatedQuantityGeometryRevision(string projectId, string contractId, string postId, string estimatedMeasurementId, out int responsecode)
        {
            return _worker.GetEstimatedQuantityGeometryRevision(projectId, contractId, postId, estimatedMeasurementId, out responsecode);
        }

        public static MetrixModelRevision GetActualQuantityGeometryRevision(string projectId, string contractId, string postId, string actualMeasurementId, out int responsecode)
        {
            return _worker.GetActualQuantityGeometryRevision(projectId, contractId, postId, actualMeasurementId, out responsecode);
        }

        public static void DeleteMetrixModel(string projectId, string fileId, out int responsecode)
        {
            _worker.DeleteMetrixModel(projectId, fileId, out responsecode);
        }

        public static MetrixModelRevision GetMetrixModelRevision(string projectId, string fileId, out int responsecode)
        {
            return _worker.GetMetrixModelRevision(projectId, fileId, out responsecode);
        }
        #endregion

        #region variables
        /// <summary>
        /// Readonly and assigned only in the static constructor, so every facade method works with
        /// this one instance for the life of the process.
        /// </summary>
        private static readonly ProAdmWorkerClass _worker;
        #endregion
    }

}
