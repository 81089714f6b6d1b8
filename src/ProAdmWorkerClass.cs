/*
 * Wraps a single ProjectsApi client for the rest of the module and adds a shared circuit breaker,
 * local caches and a SignalR notification link. Most public calls have the same shape. They preset
 * the response code to 503, return a null or default result while the stop flag is up, and
 * otherwise forward to the API; on any exception they record it and rethrow. GetAllPosts rebuilds
 * contract posts from the server into MemStorage, while SignalR events only raise a reload flag
 * that callers can read. Login and tenant choice store user and tenant ids in the registry, and
 * SetTenantUniqueId must follow so the SignalR connection is built for that tenant. Metrix file
 * data is held in one time-limited cache entry guarded by a lock.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using TerLogger;
using TerProAdmModule.ApiModels;
using TerProAdmModule.Models;
using TerProAdmModule.Presenters;
using TerProAdmModule.Resources;
using TerProAdmModule.Utils;
using TerProAdmModule.Views;
using Volue.Infrastructure.GeminiConnected.SignalR.Models.Identity;
using RolesAddedEvent = Volue.Infrastructure.GeminiConnected.SignalR.Models.Identity.RolesAddedEvent;
using RolesRemovedEvent = Volue.Infrastructure.GeminiConnected.SignalR.Models.Identity.RolesRemovedEvent;

namespace TerProAdmModule
{
    public class ProAdmWorkerClass
    {
        /// <summary>
        /// Every server call in this class goes through this one client, built from the
        /// constructor's URL. The same instance is also handed to the contract posts dialog and
        /// used by the SignalR token callback.
        /// </summary>
        private ProjectsApi _api;
        /// <summary>
        /// Raised by each contract and post SignalR handler and by the disconnect handler. It is
        /// lowered only when GetAllPosts starts a rebuild, and it is exposed read-only through
        /// ContractPostNeedReload.
        /// </summary>
        private bool boContractPostsNeedReload = false;
        /// <summary>
        /// Set by InvalidateMeasurementProposalsCache and cleared by GetMeasurementDetails just
        /// before it re-downloads the proposals. It forces one refresh even while MemStorage still
        /// reports its proposal cache as valid.
        /// </summary>
        private bool boForceReloadCache = false;
        /// <summary>
        /// Circuit-breaker state. Once ExceptionHandler sets it, the guarded calls return their
        /// stopped result without contacting the server. Only EnableApiRequests clears it again.
        /// </summary>
        private bool boStopAllApiRequests = false;

        /// <summary>
        /// Stays null when SignalR is disabled in settings, before set-up, after a failed
        /// construction or after closing. That is why the code below reaches it through SignalR?.
        /// calls or a null check.
        /// </summary>
        private SignalRConnection m_signalR;

        /// <summary>
        /// Multicast event: every handler added through SetCallbacks is invoked, and
        /// HelpEventInvoke receives only the return value of the last handler.
        /// </summary>
        public event HelpAction OnHelpEvent;

        public bool HelpEventInvoke(string helpKey)
        {
            // With no handler subscribed, the null-conditional call yields null and the result
            // falls back to false.
            return (OnHelpEvent?.Invoke(helpKey) ?? false);
        }

        /// <summary>
        /// Returns the current instance. SetupSignalRConnection disposes and replaces it, so a
        /// reference kept from before then points at a disposed connection.
        /// </summary>
        public SignalRConnection SignalR { get { return m_signalR; } }
        public bool ContractPostNeedReload { get { return boContractPostsNeedReload; } }

        // This is a DIY Circuit Breaker
        private List<DateTime> m_ExceptionTimes = new List<DateTime>();

        /// <summary>
        /// Single Metrix cache entry. Together with the three fields below, it is read and written
        /// only while _cacheLock is held.
        /// </summary>
        private ApiModels.MetrixFilesAndCorrelations _cacheMetrixFilesAndCorrelations;
        /// <summary>
        /// MinValue means nothing has been downloaded. InvalidateCache resets it to MinValue so
        /// that the age test in GetMetrixFilesAndCorrelationsCached fails at once.
        /// </summary>
        private DateTime _lastMetrixFilesAndCorrelationsDownload = DateTime.MinValue;
        /// <summary>
        /// Project and partition that the cached entry belongs to. A request for any other pair
        /// replaces the entry instead of adding a second one.
        /// </summary>
        private string _cacheMetrixProjectId;
        private string _cacheMetrixPartition;
        /// <summary>
        /// Guards the Metrix cache fields and also serialises the Metrix write calls with their
        /// invalidation, so a cache refill cannot run between a write and its invalidation.
        /// </summary>
        private readonly object _cacheLock = new object();

        public ProAdmWorkerClass(string url)
        {
            // Only the API client is created here. SignalR stays null until SetTenantUniqueId or
            // SetupSignalRConnection runs.
            _api = new ProjectsApi(url);
        }

        ~ProAdmWorkerClass()
        {
            // Disposes any remaining SignalR connection when the object is collected, including
            // one that Logout never closed. As with any finalizer, this runs on the finalizer
            // thread at a time the program does not control.
            CloseSignalRConnection();
        }

        /// <summary>
        /// Registers the callback used to show help
        /// </summary>
        /// <param name="helpCallback"></param>
        public void SetCallbacks(HelpAction helpCallback)
        {
            // Adds to the event rather than replacing it, so calling this twice registers the same
            // callback twice and it then runs twice per help request.
            OnHelpEvent += helpCallback;
        }

        public void EnableApiRequests()
        {
            // Lowers the stop flag but keeps the recorded exception times. If 50 or more failures
            // from the last minute are still listed, the next exception trips the breaker again at
            // once.
            boStopAllApiRequests = false;
        }

        public void SetUnitTestLoginInfo(string token, string ProviderSpecificTenantId, string UserName)
        {
            _api.SetUnitTestLoginInfo(token, ProviderSpecificTenantId, UserName);
        }

        /// <summary>
        /// Records one failure and trips the breaker when the sliding 60-second window holds more
        /// than 50 failures. It can only set the stop flag, never clear it.
        /// </summary>
        private void ExceptionHandler()
        {
            // Circuit breaker
            m_ExceptionTimes.Add(DateTime.Now);
            // Entries older than one minute are pruned on every call. Example: 30 failures at
            // 12:00:00 and 25 at 12:00:50 give 55 and trip the breaker. If the breaker had not
            // tripped, 25 more at 12:01:05 would count only 50, because the first 30 have aged
            // out, and would not trip it.
            m_ExceptionTimes.RemoveAll((item) => item < DateTime.Now.AddSeconds(-60.0d)); // Just keep the last 60 seconds of exceptions
            if (m_ExceptionTimes.Count > 50)
            {
                boStopAllApiRequests = true;
            }
        }

        /// <summary>
        /// Guard pattern shared by most wrappers below. The out code is preset to 503 Service
        /// Unavailable, and a tripped breaker returns null without sending a request. Any exception
        /// from the API is counted by ExceptionHandler and rethrown unchanged, and the bare throw
        /// keeps the original stack trace.
        /// </summary>
        public List<ApiModels.Tenant> GetTenants(string userName, string providerTenantId, out Int32 responsecode)
        {
            // Assigned first because an out parameter must be set on every path, including the
            // early return. Callers therefore see 503 whenever the breaker is open.
            responsecode = (Int32)System.Net.HttpStatusCode.ServiceUnavailable;
            if (boStopAllApiRequests)
                return null;
            try
            {
                return _api.GetTenants(userName, providerTenantId, out responsecode);
            }
            catch(Exception)
            {
                ExceptionHandler();
                throw;
            }
        }

        /// <summary>
        /// Same guard as GetTenants. After a real call, the code the caller sees is the one written
        /// by the API, not the preset value.
        /// </summary>
        public List<ApiModels.Project> GetProjects(out Int32 responsecode)
        {
            responsecode = (Int32)System.Net.HttpStatusCode.ServiceUnavailable;
            if (boStopAllApiRequests)
                return null;
            try
            {
                return _api.GetProjects(out responsecode);
            }
            catch (Exception)
            {
                ExceptionHandler();
                throw;
            }
        }

        /// <summary>
        /// Returns only the contracts list from the API's response and drops the rest of the
        /// metadata object.
        /// </summary>
        public List<ApiModels.Contract> GetPostsMeta(string projectId, out Int32 responsecode)
        {
            responsecode = (Int32)System.Net.HttpStatusCode.ServiceUnavailable;
            if (boStopAllApiRequests)
                return null;
            try
            {
                return _api.GetPostsMeta(projectId, out responsecode).contracts;
            }
            catch(Exception)
            {
                ExceptionHandler();
                throw;
            }
        }

        /// <summary>
        /// Forwards directly to the API with no breaker check and no preset code. Exceptions are
        /// neither counted nor caught here.
        /// </summary>
        public ApiModels.Tenant GetTenantInfo(out Int32 responsecode)
        {
            return _api.GetTenantInfo(out responsecode);
        }

        /// <summary>
        /// Overload for an explicit tenant id. It forwards in the same unguarded way as the
        /// overload above.
        /// </summary>
        public ApiModels.Tenant GetTenantInfo(string tenantId, out Int32 responsecode)
        {
            return _api.GetTenantInfo(tenantId, out responsecode);
        }

        /// <summary>
        /// Guarded the same way as GetTenants. When stopped, the result is null with 503.
        /// </summary>
        public List<ApiModels.Project> GetProjectsMeta(out Int32 responsecode)
        {
            responsecode = (Int32)System.Net.HttpStatusCode.ServiceUnavailable;
            if (boStopAllApiRequests)
                return null;
            try
            {
                return _api.GetProjectsMeta(out responsecode);
            }
            catch (Exception)
            {
                ExceptionHandler();
                throw;
            }
        }

        /// <summary>
        /// Same guard as GetTenants. The bare catch counts and rethrows just as the typed catches
        /// elsewhere do.
        /// </summary>
        public List<ApiModels.Project> GetUserProjectsMeta(out Int32 responsecode)
        {
            responsecode = (Int32)System.Net.HttpStatusCode.ServiceUnavailable;
            if (boStopAllApiRequests)
                return null;
            try
            {
                return _api.GetUserProjectsMeta(out responsecode);
            }
            catch
            {
                ExceptionHandler();
                throw;
            }
        }

        /// <summary>
        /// Guarded fetch of a single project by id. While the breaker is open it returns null with
        /// 503.
        /// </summary>
        public ApiModels.Project GetProject(string id, out Int32 responsecode)
        {
            responsecode = (Int32)System.Net.HttpStatusCode.ServiceUnavailable;
            if (boStopAllApiRequests)
                return null;
            try
            {
                return _api.GetProject(id, out responsecode);
            }
            catch (Exception)
            {
                ExceptionHandler();
                throw;
            }
        }

        /// <summary>
        /// Guarded like the read calls. While the breaker is open no create request is sent, and
        /// null comes back with 503.
        /// </summary>
        public ApiModels.Project CreateProject(string name, string projectNumber, out Int32 responsecode)
        {
            responsecode = (Int32)System.Net.HttpStatusCode.ServiceUnavailable;
            if (boStopAllApiRequests)
                return null;
            try
            {
                return _api.CreateProject(name, projectNumber, out responsecode);
            }
            catch(Exception)
            {
                ExceptionHandler();
                throw;
            }
        }

        /// <summary>
        /// Makes no API call. It filters the posts currently held by MemStorage, so the result
        /// reflects the last GetAllPosts rebuild or file load, and it returns a new list.
        /// </summary>
        public List<ContractPost> GetVisiblePosts(string projectId)
        {
            return MemStorage.Instance.GetData(projectId).ContractPosts.Where(p => p.Visible).ToList();
        }

        /// <summary>
        /// Downloads the posts of one contract, or returns null when the call throws. There is no
        /// breaker check and no rethrow here: the failure is counted, and the null tells
        /// GetAllPosts to abort.
        /// </summary>
        private IList<ApiModels.Post> DownloadPosts(string projectId, string contractId)
        {
            IList<ApiModels.Post> posts = null;
            try
            {
                Int32 responsecode;
                // The response code is discarded. Only a null result or an exception reaches the
                // caller as a sign of trouble.
                posts = _api.GetPosts(projectId, contractId, out responsecode);
            }
            catch (Exception)
            {
                // Let GetAllPosts handle the missing posts
                ExceptionHandler();
            }
            return posts;
        }

        /// <summary>
        /// Copies each cached post's Visible setting onto the freshly built list by matching Id, so
        /// hidden posts stay hidden after a reload. Posts new to the list keep their default, and
        /// cached posts missing from the new list are not carried over.
        /// </summary>
        private void SetPostVisibilityStateFromPreviousSavedState(string currentProjectId, List<ContractPost> list)
        {
            // Must run before UpdateContractPostData replaces the cache, because this reads the
            // old list from MemStorage.
            List<ContractPost> existingPosts = MemStorage.Instance.GetData(currentProjectId).ContractPosts;
            if (existingPosts == null)
            {
                return;
            }

            foreach (ContractPost existingPost in existingPosts)
            {
                // Linear search for each cached post, so the cost is cached count times new count
                // comparisons. With duplicate ids, only the first matching new post receives the
                // flag.
                ContractPost newPost = list.Find(p => p.Id == existingPost.Id);
                if (newPost != null)
                {
                    newPost.Visible = existingPost.Visible;
                }
            }
        }

        /// <summary>
        /// Unguarded forward, like GetTenantInfo: no preset code, no breaker check and no exception
        /// counting.
        /// </summary>
        public ApiModels.ContractMeta GetContracts(string projectId, out Int32 responsecode)
        {
            return _api.GetContracts(projectId, out responsecode);
        }

        /// <summary>
        /// Returns null for a null or empty list or an empty id. Otherwise it returns the first
        /// contract whose Id matches, so duplicate ids resolve to the earliest entry.
        /// </summary>
        private ApiModels.Contract FindContract(List<ApiModels.Contract> contracts, string id)
        {
            if (contracts == null || !contracts.Any() || String.IsNullOrEmpty(id))
                return null;
            return contracts.FirstOrDefault(c => c.Id == id);
        }

        /// <summary>
        /// Shows a message box error to user lising the contracts that does not have prefixes assigned already
        /// </summary>
        /// <param name="contracts">List of contracts that does not have prefixes</param>
        private void ShowContractsWithoutPrefixError(List<ApiModels.Contract> contracts)
        {
            // Builds one message text: the first resource string, then each contract name on its
            // own tab-indented line starting with a dash, then a blank line and the second
            // resource string.
            string contractList = Strings.ContractsMissingPrefixMessage + "\n";
            foreach (ApiModels.Contract contract in contracts)
            {
                contractList += "\n\t- " + contract.Name;
            }
            contractList += "\n\n" + Strings.ContractsMissingPrefixMessage2;
            // Blocks the calling thread until the user closes the box, so a GetAllPosts rebuild
            // pauses here before any posts are downloaded.
            MessageBox.Show(contractList);
        }

        /// <summary>
        /// Returns all contracts (not addendums) that does nnot have prefixes assigned
        /// </summary>
        /// <param name="contracts"></param>
        /// <returns></returns>
        private List<ApiModels.Contract> GetContractsNotReadyForImport(List<ApiModels.Contract> contracts)
        {
            // We only want to show the error message once per parent/base contract, 
            // regardless of how many addenda the contract may have
            List<ApiModels.Contract> contractsWithoutPrefix = new List<ApiModels.Contract>();

            // - Find the contract for missing
            foreach (ApiModels.Contract contract in contracts)
            {
                // For an addendum, the prefix that matters belongs to its related base contract,
                // so the base is checked instead. If the addendum names no base, or the base is
                // missing from the list or is the default contract, the addendum is skipped.
                if (contract.Type == "Addition")
                {
                    //  If the contract is a addendum: Find the related contract
                    ApiModels.Contract relatedContract = FindContract(contracts, contract.RelatedContract?.Id);
                    // FindContract returns null both for an addendum with no related id and for a
                    // related id that is absent from the list, so both cases fall through here
                    // without effect.
                    if (relatedContract != null && !relatedContract.isDefault)
                    {
                        // - If it does not have a prefix, add it to list of angry naughty contracts
                        if (String.IsNullOrEmpty(relatedContract.Prefix))
                        {
                            // If it it hasnt been added already, add it to the list
                            if (FindContract(contractsWithoutPrefix, relatedContract.Id) == null)
                            {
                                // Added only once even when several addenda share this related
                                // contract, because the search just above rejects repeats.
                                contractsWithoutPrefix.Add(relatedContract);
                            }
                        }
                    }
                }
                else
                {
                    // Find main contracts without prefixes
                    if (!contract.isDefault && String.IsNullOrEmpty(contract.Prefix))
                    {
                        // If it it hasnt been added already, add it to the list
                        if (FindContract(contractsWithoutPrefix, contract.Id) == null)
                        {
                            // Every contract whose Type is not exactly "Addition" lands in this
                            // branch, including contracts with no type set.
                            contractsWithoutPrefix.Add(contract);
                        }
                    }
                }
            }
            // Example: base A without a prefix, addenda A1 and A2 pointing to A, and base B with a
            // prefix give [A] exactly once. An addendum's own missing prefix is not checked here,
            // only the prefix of the contract it relates to.
            return contractsWithoutPrefix;
        }

        /// <summary>
        /// Returns the project's contract posts from the cache, or first rebuilds them from the
        /// server when the cached project has no name or a re-read is forced. A rebuild fetches the
        /// project, the contracts and the post metadata, warns about contracts missing prefixes,
        /// and downloads posts contract by contract. It then composes display numbers, restores
        /// visibility, stores the result and saves it.
        /// </summary>
        public List<ContractPost> GetAllPosts(bool forceReRead, string projectId)
        {
            // This data object is updated in place by a rebuild. If an exception ends the rebuild,
            // the posts it holds at that moment are returned, whereas the early exits inside
            // return an empty list instead.
            ProAdmData localData = MemStorage.Instance.GetData(projectId, forceReRead);
            // The non-short-circuit | evaluates both operands, which changes nothing here. An
            // empty cached project name triggers a rebuild even when forceReRead is false.
            if (String.IsNullOrEmpty(localData.Project.Name) | forceReRead)
            {
                // Lowered before the read, so a change that arrives during or after it asks again.
                boContractPostsNeedReload = false;
                try
                {
                    ApiModels.Project project;
                    List<ContractPost> contractPosts = new List<ContractPost>();
                    Int32 responsecode;
                    project = _api.GetProject(projectId, out responsecode);
                    // A missing project aborts with an empty list and leaves the cache untouched.
                    // The reload flag is already down, so it rises again only when another SignalR
                    // event arrives.
                    if (project == null)
                    {
                        return new List<ContractPost>();
                    }

                    // Two contract sources are used. This response supplies prefixes and numbers
                    // through GetContractPrefix and GetContractNumber, while the post metadata
                    // below drives the loop and the prefix check.
                    ApiModels.ContractMeta contracts = _api.GetContracts(projectId, out responsecode);
                    ApiModels.ContractMeta posts = _api.GetPostsMeta(projectId, out responsecode);
                    if (posts == null)
                    {
                        return new List<ContractPost>();
                    }

                    // Checked once, before any download, so the warning box appears at most once
                    // per rebuild however many addenda are affected.
                    List<ApiModels.Contract> contractsWithoutPrefix = GetContractsNotReadyForImport(posts.contracts);
                    if (contractsWithoutPrefix.Any())
                    {
                        ShowContractsWithoutPrefixError(contractsWithoutPrefix);
                    }

                    // Posts are downloaded for every listed contract, closed ones included. The
                    // status filter applies only afterwards, to each post.
                    foreach (ApiModels.Contract contract in posts.contracts)
                    {
                        IList<ApiModels.Post> PostsInContract = DownloadPosts(projectId, contract.Id);
                        // A single failed contract download discards the posts gathered so far and
                        // returns an empty list without touching the cache.
                        if (PostsInContract == null)
                        {
                            return new List<ContractPost>();
                        }
                        foreach (ApiModels.Post post in PostsInContract)
                        {
                            // Posts of contracts with status "Closed" are left out, so after the
                            // next rebuild they are no longer in the cache.
                            if (contract.Status != "Closed")
                            {
                                // When a post has no title, one is derived from its description by
                                // ContractPostUtil.
                                string title = post.Title ?? Utils.ContractPostUtil.GetTitleFromDescription(post.Description);

                                string postNumber = "";
                                // Addendum post numbers chain the related contract's prefix, the
                                // addendum's own prefix and number, and the post number. Example:
                                // related prefix A, addendum prefix T, number 2 and post 5 give
                                // A_T2_5. If the related contract has no prefix, as a default
                                // contract may, the result is T2_5.
                                if (contract.Type == "Addition")
                                {
                                    if (contract.RelatedContract != null)
                                    {
                                        // Posts are skipped while the related contract is on the
                                        // missing-prefix list, matching the warning shown earlier.
                                        // They appear once a prefix is assigned and the posts are
                                        // rebuilt.
                                        if (FindContract(contractsWithoutPrefix, contract.RelatedContract.Id) != null)
                                        {
                                            continue; // This posts contracts does not have a prefix - ignore it untill its all ready
                                        }
                                        postNumber = GetContractPrefix(contracts, contract.RelatedContract.Id);
                                        if (!String.IsNullOrEmpty(postNumber))
                                            postNumber += "_";
                                    }
                                    // String.Format renders a null prefix or number as empty. For
                                    // example, an addendum with neither prefix nor number under
                                    // related prefix A gives A__5.
                                    postNumber += String.Format("{0}{1}_{2}", GetContractPrefix(contracts, contract.Id), GetContractNumber(contracts, contract.Id), post.PostNumber);
                                }
                                else
                                {
                                    // A contract on the missing-prefix list contributes no posts
                                    // until it gets a prefix.
                                    if (FindContract(contractsWithoutPrefix, contract.Id) != null)
                                    {
                                        continue; // This posts contracts does not have a prefix - ignore it untill its all ready
                                    }
                                    // Default contracts never enter the missing-prefix list, so
                                    // their posts pass through here too. Without a prefix the
                                    // display number is the bare post number, such as 12; with
                                    // prefix A it becomes A_12.
                                    postNumber = GetContractPrefix(contracts, contract.Id);
                                    if (!String.IsNullOrEmpty(postNumber))
                                        postNumber += "_";
                                    postNumber += $"{post.PostNumber}";
                                }

                                // Prefix holds the contract's own prefix, while PostNumber holds
                                // the composed display number. Visible starts as true and may be
                                // overwritten from the previous state afterwards.
                                contractPosts.Add(
                                    new ContractPost()
                                    {
                                        Id = post.Id,
                                        ContractId = contract.Id,
                                        Prefix = contract.Prefix,
                                        PostNumber = postNumber,
                                        PostNumberParts = post.PostNumberParts,
                                        Title = title,
                                        Description = post.Description,
                                        Unit = post.Unit,
                                        ContractType = contract.Type,
                                        IsDefault = contract.isDefault,
                                        Visible = true
                                    });
                            }
                        }
                    }

                    // Runs after the whole list is built so every rebuilt post can take over its
                    // earlier visibility before the cache is replaced.
                    SetPostVisibilityStateFromPreviousSavedState(projectId, contractPosts);

                    // Contracts and posts are written into the local data object, which MemStorage
                    // then stores and saves to file for this project, so the rebuilt list is also
                    // kept on disk.
                    localData.UpdateContractData(contracts.contracts);
                    localData.UpdateContractPostData(project, contractPosts);

                    MemStorage.Instance.UpdateData(projectId, localData);
                    MemStorage.Instance.SaveToFile(projectId);

                } 
                catch
                {
                    // Any failure, including one from MemStorage or the message box, is counted
                    // but not rethrown, unlike in the guarded wrappers. The method then returns
                    // whatever posts localData holds.
                    ExceptionHandler();
                }
            }

            return localData.ContractPosts.ToList(); // Return a copy so as not to allow direct modifcation of the cache
        }

        /// <summary>
        /// Linear lookup of a contract's prefix by id, returning null when no contract matches.
        /// GetContractNumber below works the same way for Number.
        /// </summary>
        private string GetContractPrefix(ApiModels.ContractMeta contracts, string id)
        {
            foreach (ApiModels.Contract contract in contracts.contracts)
            {
                if (contract.Id == id)
                {
                    return contract.Prefix;
                }
            }
            return null;
        }

        private string GetContractNumber(ApiModels.ContractMeta contracts, string id)
        {
            foreach (ApiModels.Contract contract in contracts.contracts)
            {
                if (contract.Id == id)
                {
                    return contract.Number;
                }
            }
            return null;
        }

        /// <summary>
        /// Counts every cached post, hidden ones included, unlike GetVisiblePosts.
        /// </summary>
        public int GetPostCount(string projectId)
        {
            return MemStorage.Instance.GetData(projectId).ContractPosts.Count;
        }

        /// <summary>
        /// Public guarded version of the per-contract post download. Unlike DownloadPosts, it
        /// rethrows after counting the exception.
        /// </summary>
        public List<ApiModels.Post> GetPosts(string projectId, string contractId, out Int32 responsecode)
        {
            responsecode = (Int32)System.Net.HttpStatusCode.ServiceUnavailable;
            if (boStopAllApiRequests)
                return null;
            try
            {
                return _api.GetPosts(projectId, contractId, out responsecode);
            }
            catch (Exception)
            {
                ExceptionHandler();
                throw;
            }
        }

        /// <summary>
        /// Guarded pass-through. The approval status and comment date filters are forwarded
        /// unchanged to the API.
        /// </summary>
        public List<ApiModels.MeasurementsSummary> GetMeasurementsSummaries(string projectId, ApiModels.ApprovalStatus approvalStatus, DateTime newCommentsDate, out Int32 responsecode)
        {
            responsecode = (Int32)System.Net.HttpStatusCode.ServiceUnavailable;
            if (boStopAllApiRequests)
                return null;
            try
            {
                return _api.GetMeasurementsSummaries(projectId, approvalStatus, newCommentsDate, out responsecode);
            }
            catch (Exception)
            {
                ExceptionHandler();
                throw;
            }
        }

        /// <summary>
        /// Guarded call that unwraps the measurementItems list from the response object.
        /// </summary>
        public List<ApiModels.MeasurementItemFileTotal> GetMeasurementItemsFileTotal(string projectId, out Int32 responsecode)
        {
            responsecode = (Int32)System.Net.HttpStatusCode.ServiceUnavailable;
            if (boStopAllApiRequests)
                return null;
            try
            {
                return _api.GetMeasurementItemsFileTotal(projectId, out responsecode).measurementItems;
            }
            catch (Exception)
            {
                ExceptionHandler();
                throw;
            }
        }

        /// <summary>
        /// Opens a web page for a post: the history template when approved is true, otherwise the
        /// proposals template. The three placeholders in the template are replaced by the given
        /// ids. Nothing happens when no base URL is configured.
        /// </summary>
        public void ShowMeasurements(string projectId, string contractId, string postId, bool approved)
        {
            if (!String.IsNullOrEmpty(TerSettings.VmpBaseUrl))
            {
                string url;
                if (approved)
                {
                    url = (TerSettings.VmpBaseUrl + ProjectsApi.VmpTemplatePostShowHistory)
                        .Replace("{projectid}", projectId)
                        .Replace("{contractid}", contractId)
                        .Replace("{postid}", postId);
                }
                else
                {
                    url = (TerSettings.VmpBaseUrl + ProjectsApi.VmpTemplatePostProposals)
                        .Replace("{projectid}", projectId)
                        .Replace("{contractid}", contractId)
                        .Replace("{postid}", postId);
                }

                // Process.Start with a URL hands it to the system's default handler. There is no
                // API call and no breaker check on this path.
                System.Diagnostics.Process.Start(url);
            }
        }

        /// <summary>
        /// Guarded fetch of a project's measurements, filtered by the given approval statuses.
        /// </summary>
        public List<ApiModels.Measurement> GetMeasurements(string projectId, List<ApiModels.ApprovalStatus> approvalStatus, out Int32 responsecode)
        {
            responsecode = (Int32)System.Net.HttpStatusCode.ServiceUnavailable;
            if (boStopAllApiRequests)
                return null;
            try
            {
                return _api.GetMeasurements(projectId, approvalStatus, out responsecode);
            }
            catch (Exception)
            {
                ExceptionHandler();
                throw;
            }
        }

        /// <summary>
        /// Guarded fetch of one measurement, addressed by project, contract, post and measurement
        /// id.
        /// </summary>
        public ApiModels.Measurement GetMeasurement(string projectId, string contractId, string postId, string measurementId, out Int32 responsecode)
        {
            responsecode = (Int32)System.Net.HttpStatusCode.ServiceUnavailable;
            if (boStopAllApiRequests)
                return null;
            try
            {
                return _api.GetMeasurementById(projectId, contractId, postId, measurementId, out responsecode);
            }
            catch (Exception)
            {
                ExceptionHandler();
                throw;
            }
        }

        /// <summary>
        /// Reads only the cache. It reports 404 when the cached project has no name and 200
        /// otherwise, but returns the project object in both cases.
        /// </summary>
        public ApiModels.Project GetContractProject(string projectId, out Int32 responsecode)
        {
            ProAdmData projectData = MemStorage.Instance.GetData(projectId);

            responsecode = String.IsNullOrEmpty(projectData.Project.Name) ? (Int32)System.Net.HttpStatusCode.NotFound : (Int32)System.Net.HttpStatusCode.OK;
            return projectData.Project;
        }

        /// <summary>
        /// Guarded pass-through. Here the approval status is a string, unlike the enum used by
        /// GetMeasurementsSummaries.
        /// </summary>
        public List<ApiModels.Measurement> GetMeasurementsByPostId(string projectId, string postId, string approvalStatus, out Int32 responsecode)
        {
            responsecode = (Int32)System.Net.HttpStatusCode.ServiceUnavailable;
            if (boStopAllApiRequests)
                return null;
            try
            {
                return _api.GetMeasurementsByPostId(projectId, postId, approvalStatus, out responsecode);
            }
            catch (Exception)
            {
                ExceptionHandler();
                throw;
            }
        }

        /// <summary>
        /// Logs the send and its outcome around the API call. A null result or one without an Id
        /// counts as a failure, and the whole proposal is then logged as indented JSON.
        /// </summary>
        public ApiModels.Measurement NewMeasurement(ApiModels.Measurement proposal, string projectId, string contractId, string postId, out Int32 responsecode)
        {
            responsecode = (Int32)System.Net.HttpStatusCode.ServiceUnavailable;
            if (boStopAllApiRequests)
                return null;
            try
            {
                // When Item is null, a placeholder text is logged in place of the item name.
                var postItemName = proposal.Item != null ? proposal.Item.Name : "<empty>";
                var prefix = $"Sending new MP for {postItemName}: PostId={proposal.PostId}, Quantity={proposal.Quantity}";
                Logger.Info($"{prefix} Start");
                var newMeasurement = _api.NewMeasurement(proposal, projectId, contractId, postId, out responsecode);
                if (newMeasurement == null || newMeasurement.Id == null)
                {
                    var measurementDataString = JsonConvert.SerializeObject(proposal, Formatting.Indented); 
                    Logger.Error($"Failed creating new MP! Was trying to send:\r\n{measurementDataString}");
                }
                else
                {
                    Logger.Info($"{prefix} Ok! Measurement.Id={newMeasurement.Id}");
                }

                return newMeasurement;
            }
            catch (Exception)
            {
                ExceptionHandler();
                throw;
            }
        }

        /// <summary>
        /// Void guarded call. When stopped it returns without sending, and the caller learns of
        /// this only through the 503 code.
        /// </summary>
        public void NewMeasurementComment(ApiModels.Comment comment, string projectId, string postId, string id, out Int32 responsecode)
        {
            responsecode = (Int32)System.Net.HttpStatusCode.ServiceUnavailable;
            if (boStopAllApiRequests)
                return;
            try
            {
                _api.NewMeasurementComment(comment, projectId, postId, id, out responsecode);
            }
            catch (Exception)
            {
                ExceptionHandler();
                throw;
            }
        }

        /// <summary>
        /// Same void guard as NewMeasurementComment. The approval is passed on as a plain string.
        /// </summary>
        public void NewMeasurementApproval(string MeasurementApproval, string projectId, string postId, string id, out Int32 responsecode)
        {
            responsecode = (Int32)System.Net.HttpStatusCode.ServiceUnavailable;
            if (boStopAllApiRequests)
                return;
            try
            {
                _api.NewMeasurementApproval(MeasurementApproval, projectId, postId, id, out responsecode);
            }
            catch (Exception)
            {
                ExceptionHandler();
                throw;
            }
        }

        /// <summary>
        /// Same void guard. The attachment object is forwarded together with the full path of ids.
        /// </summary>
        public void NewMeasurementAttachment(ApiModels.Attachment attachment, string projectId, string contractId, string postId, string id, out Int32 responsecode)
        {
            responsecode = (Int32)System.Net.HttpStatusCode.ServiceUnavailable;
            if (boStopAllApiRequests)
                return;
            try
            {
                _api.NewMeasurementAttachment(attachment, projectId, contractId, postId, id, out responsecode);
            }
            catch (Exception)
            {
                ExceptionHandler();
                throw;
            }
        }

        /// <summary>
        /// Any exception from the dialog is logged and reported as false, the same result as a
        /// cancelled dialog.
        /// </summary>
        public bool ShowManageContractPostsDialog(string projectId, string contractId)
        {
            try
            {
                // Visual styles are enabled before the form is created. The presenter receives the
                // shared API client, the current SignalR connection, which may be null, and the
                // help handlers.
                Application.EnableVisualStyles();
                ContractPostsFormPresenter presenter = new ContractPostsFormPresenter(new ContractPostsForm(), _api, SignalR, OnHelpEvent, projectId, contractId);
                // Only an OK dialog result counts as success; every other result gives false.
                return (presenter.StartUi() == DialogResult.OK);
            }
            catch (Exception ex)
            {
                Logger.Error("Manage contract posts dialog failed: " + ex.Message, ex);
            }
            return false;
        }

        public string GetPostDataFileName(string projectId)
        {
            return MemStorage.Instance.GetFileName(projectId);
        }

        /// <summary>
        /// Save data to local storage
        /// </summary>
        public void SaveData(string projectId)
        {
            MemStorage.Instance.SaveToFile(projectId);
        }

        /// <summary>
        /// Load data from localstorage
        /// </summary>
        public void LoadData(string projectId)
        {
            MemStorage.Instance.LoadFromFile(projectId);
        }

        /// <summary>
        /// Subscribes the connection to contract and post changes for the project, and also to
        /// Metrix changes when the project has that module. Errors are swallowed, and the method
        /// reports true in every case.
        /// </summary>
        public bool SetProject(string projectId)
        {
            try
            {
                SignalR?.SubscribeToContract(_api.TenantUniqueId, projectId);
                SignalR?.SubscribeToPost(_api.TenantUniqueId, projectId);
                Int32 responsecode;
                // GetModules is called even when there is no connection, because only the
                // subscription calls are null-conditional.
                var modules = GetModules(projectId, out responsecode);
                if (modules.Contains(ApplicationModule.Metrix))
                {
                    SignalR?.SubscribeToMetrix(_api.TenantUniqueId, projectId);
                }
            }
            catch
            {
                // Ignore
            }

            return true;
        }

        /// <summary>
        /// Drops the contract, post and Metrix subscriptions but keeps the role subscription and
        /// the connection itself.
        /// </summary>
        public void CloseProject()
        {
            SignalR?.ClearContractSubscriptions();
            SignalR?.ClearPostSubscriptions();
            SignalR?.ClearMetrixSubscriptions();
        }

        /// <summary>
        /// Looks the post up in the cache only. An unknown id shows a fixed message box and stops
        /// without opening the info form.
        /// </summary>
        public void ShowContractPostInfo(string projectId, string postId)
        {
            ContractPost post = MemStorage.Instance.GetData(projectId).ContractPosts.FirstOrDefault(cp => cp.Id == postId);
            if (post == null)
            {
                MessageBox.Show("Kontraktspost ikke funnet");
                return;
            }
            ContractPostUtil.ShowInfoForm(projectId, post, null);
        }

        /// <summary>
        /// Answers from the cached measurement proposals. When MemStorage reports that cache
        /// invalid, or an invalidation was requested, and the network is up, the cache is refreshed
        /// first. The outputs stay at no comments, no attachments and NA when stopped or when the
        /// proposal is not found.
        /// </summary>
        public void GetMeasurementDetails(string projectId, string proposalId, out bool hasComments, out bool hasAttachments, out ApiModels.ApprovalStatus approvalStatus, out Int32 responsecode)
        {
            responsecode = (Int32)System.Net.HttpStatusCode.ServiceUnavailable;
            hasComments = false;
            hasAttachments = false;
            approvalStatus = ApprovalStatus.NA;
            if (boStopAllApiRequests)
                return;
            try
            {
                // Set to 200 before the refresh check. Only an actual download replaces it with
                // the API's code.
                responsecode = (Int32)System.Net.HttpStatusCode.OK;
                if (!MemStorage.Instance.IsMeasurementProposalCacheValid(projectId) || boForceReloadCache)
                {
                    // Offline, the refresh is skipped and the existing cache is used as it is. The
                    // force flag then stays set for the next call.
                    if (NetUtil.GetIsNetworkAvailable())
                    {
                        // Cleared before the download. If the download throws, the flag is already
                        // gone, and a later refresh happens only if the cache itself is reported
                        // invalid.
                        boForceReloadCache = false;
                        MemStorage.Instance.CacheMeasurementProposals(projectId, _api.GetMeasurements(projectId, null, out responsecode));
                    }
                }
            
                // Looked up by proposal id alone; the project id plays no part in this lookup.
                ApiModels.Measurement mp = MemStorage.Instance.GetMeasurementProposal(proposalId);
                if (mp != null)
                {
                    hasComments = mp.Comments.Count > 0;
                    hasAttachments = mp.Attachments.Count > 0;
                    approvalStatus = mp.Status;
                }
            }
            catch (Exception)
            {
                ExceptionHandler();
                throw;
            }
        }

        public void InvalidateMeasurementProposalsCache()
        {
            // Only raises a flag. The proposals are re-downloaded at the next
            // GetMeasurementDetails call made while the network is available.
            boForceReloadCache = true;
        }

        public string SaveAttachment(string filename, string projectId, out Int32 responsecode)
        {
            responsecode = (Int32)System.Net.HttpStatusCode.ServiceUnavailable;
            if (boStopAllApiRequests)
                return null;
            try
            {
                // Guarded call that returns the uri from the API's response as a string, or null
                // while stopped.
                return _api.SaveAttachment(filename, projectId, out responsecode).uri.ToString();
            }
            catch (Exception)
            {
                ExceptionHandler();
                throw;
            }
        }

        /// <summary>
        /// Checks that the user belongs to the requested tenant, stores user and tenant ids in the
        /// registry, then runs the forced token flow. The code ends as the tenant lookup's code, or
        /// 404 when the tenant is not in the list, or 400 when no login exists afterwards.
        /// </summary>
        public void Login(string userName, string tenantUniqueId, out Int32 responsecode)
        {
            // Any code other than 200 ends the login with that code and nothing written to the
            // registry.
            List<ApiModels.Tenant> tenants = _api.GetTenants(userName, "", out responsecode);
            if (responsecode != (Int32)System.Net.HttpStatusCode.OK)
                return;

            // Matches on the unique tenant id. The provider-specific id stored next comes from the
            // matched tenant, not from the caller.
            ApiModels.Tenant tenant = tenants.FirstOrDefault(t => t.tenantUniqueId == tenantUniqueId);
            if (tenant == null)
            {
                responsecode = (Int32)System.Net.HttpStatusCode.NotFound;
                return;
            }

            StringUtils.WriteReg(Auth.RegistryKey, "UserName", userName);
            StringUtils.WriteReg(Auth.RegistryKey, "ProviderSpecificTenantId", tenant.providerSpecificTenantId);
            StringUtils.WriteReg(Auth.RegistryKey, "TenantUniqueId", tenant.tenantUniqueId);

            // Try to login
            GetBearerToken(true, ref userName, ref tenantUniqueId);

            // Success is judged only by IsLoggedIn afterwards, so a cancelled dialog or an unknown
            // user inside GetBearerToken surfaces here as 400.
            if (!IsLoggedIn())
            {
                responsecode = (Int32)System.Net.HttpStatusCode.BadRequest;
            }
        }

        /// <summary>
        /// Resolves a user and a tenant, then asks the API for a token. userName and tenantUniqueId
        /// are ref parameters, so the caller receives the final choice. With forceDialog the user
        /// may be asked for a name and a tenant. Without it, the tenant id comes from the registry
        /// and only the non-interactive sequence runs.
        /// </summary>
        public void GetBearerToken(bool forceDialog, ref string userName, ref string tenantUniqueId)
        {
            IList<ApiModels.Tenant> tenants = new List<ApiModels.Tenant>();
            bool login = true;
            string providerSpecificTenantId = "";
            Int32 responsecode;
            // Registry values default to empty strings when absent. The provider id read here is
            // compared later to detect a tenant switch.
            string registryTenantUniqueId = StringUtils.ReadReg(Auth.RegistryKey, "TenantUniqueId", "");
            string registryProviderSpecificTenantId = StringUtils.ReadReg(Auth.RegistryKey, "ProviderSpecificTenantId", "");

            // If or when forceDialog == true:
            // see work flow section "If no tenantUniqueId from stored registry"
            if (forceDialog)
            {
                DialogResult dialogResult;
                // A non-empty name skips the name dialog and counts as OK, which is how Login
                // reaches tenant selection directly.
                if (string.IsNullOrEmpty(userName))
                {
                    UserPasswordFormPresenter presenter = new UserPasswordFormPresenter(new UserPasswordForm(), userName);
                    dialogResult = presenter.StartUi();
                    if (dialogResult == DialogResult.OK)
                    {
                        userName = presenter.GivenUsername;
                    }
                }
                else
                {
                    dialogResult = DialogResult.OK;
                }

                if (dialogResult == DialogResult.OK)
                {
                    Auth.UserName = userName;
                    // Tenants are fetched only for a name that passes the email check. Otherwise
                    // the list stays empty, the ErrorUserNotPartOfConnected message is shown below
                    // and the method ends without requesting a token.
                    if (Auth.EmailIsValid(userName))
                        tenants = _api.GetTenants(userName, "", out responsecode);
                    if (tenants.Count == 0)
                    {
                        MessageBox.Show(Strings.ErrorUserNotPartOfConnected);
                        return;
                    }
                    else if (!String.IsNullOrEmpty(tenantUniqueId))
                    {
                        // Ref parameters cannot be captured by a lambda, hence the local copy. If
                        // the given tenant is not in the list, the provider id becomes null, and
                        // that null is stored as well.
                        string id = tenantUniqueId;
                        providerSpecificTenantId = registryProviderSpecificTenantId = tenants.FirstOrDefault(t => t.tenantUniqueId == id)?.providerSpecificTenantId;
                        Auth.ProviderSpecificTenantId = registryProviderSpecificTenantId;
                        StringUtils.WriteReg(Auth.RegistryKey, "ProviderSpecificTenantId", registryProviderSpecificTenantId);
                        StringUtils.WriteReg(Auth.RegistryKey, "TenantUniqueId", tenantUniqueId);
                    }
                    else if (tenants.Count == 1)
                    {
                        // A user with exactly one tenant gets it without being asked, and both ids
                        // are written to Auth and the registry.
                        tenantUniqueId = tenants[0].tenantUniqueId;
                        providerSpecificTenantId = registryProviderSpecificTenantId = tenants[0].providerSpecificTenantId;
                        Auth.ProviderSpecificTenantId = registryProviderSpecificTenantId;
                        StringUtils.WriteReg(Auth.RegistryKey, "ProviderSpecificTenantId", registryProviderSpecificTenantId);
                        StringUtils.WriteReg(Auth.RegistryKey, "TenantUniqueId", tenantUniqueId);
                    }
                    else if (tenants.Count > 1 && !IsKnownTenantUniqueId(tenantUniqueId, tenants) | forceDialog)
                    {
                        // Operator precedence makes the condition Count > 1 && (!known |
                        // forceDialog). forceDialog is true in this branch, so with several
                        // tenants and no given id the picker always opens.
                        TenantsFormPresenter tenantsPresenter = new TenantsFormPresenter(new TenantsForm(), tenants);
                        if (tenantsPresenter.StartUi() == DialogResult.OK)
                        {
                            tenantUniqueId = tenantsPresenter.SelectedTenantId;
                            providerSpecificTenantId = registryProviderSpecificTenantId = tenantsPresenter.SelectedProviderTenantId;
                            Auth.ProviderSpecificTenantId = registryProviderSpecificTenantId;
                            StringUtils.WriteReg(Auth.RegistryKey, "ProviderSpecificTenantId", registryProviderSpecificTenantId);
                            StringUtils.WriteReg(Auth.RegistryKey, "TenantUniqueId", tenantUniqueId);
                        }
                        else
                        {
                            // Cancelling the tenant picker skips the token request entirely.
                            login = false;
                        }
                    }
                }
                else
                {
                    // Cancelling the name dialog likewise skips the token request.
                    login = false;
                }
            }
            else //(forceDialog == false)
            {
                // Non-interactive path: the tenant comes from the registry, the provider id stays
                // empty and login remains true.
                tenantUniqueId = registryTenantUniqueId;
            }

            if (login)
            {
                // providerSpecificTenantId is passed by ref and may come back changed. userName is
                // replaced by the API's value and then saved.
                _api.GetBearerToken(forceDialog, out userName, ref providerSpecificTenantId, false);
                StringUtils.WriteReg(Auth.RegistryKey, "UserName", userName);

                // Check if we shall switch to another tenant
                if (String.IsNullOrEmpty(tenantUniqueId) || (!String.IsNullOrEmpty(providerSpecificTenantId) && providerSpecificTenantId != registryProviderSpecificTenantId))
                {
                    // Reached when no tenant is known yet, or when the token's provider id differs
                    // from the stored one. For example, with P1 stored and P2 returned, the
                    // tenants for P2 are looked up. After a choice in the dialog, the stored value
                    // was already overwritten with that choice, so only a different returned id
                    // leads here.
                    tenants = _api.GetTenants(userName, providerSpecificTenantId, out responsecode);
                    // One match is adopted silently and several open the picker. No match leaves
                    // the tenant and the registry unchanged.
                    if (tenants.Count == 1)
                    {
                        tenantUniqueId = tenants[0].tenantUniqueId;
                        StringUtils.WriteReg(Auth.RegistryKey, "ProviderSpecificTenantId", tenants[0].providerSpecificTenantId);
                        StringUtils.WriteReg(Auth.RegistryKey, "TenantUniqueId", tenantUniqueId);
                    }
                    else if (tenants.Count > 1)
                    {
                        TenantsFormPresenter tenantsPresenter = new TenantsFormPresenter(new TenantsForm(), tenants);
                        if (tenantsPresenter.StartUi() == DialogResult.OK)
                        {
                            tenantUniqueId = tenantsPresenter.SelectedTenantId;
                            StringUtils.WriteReg(Auth.RegistryKey, "ProviderSpecificTenantId", tenantsPresenter.SelectedProviderTenantId);
                            StringUtils.WriteReg(Auth.RegistryKey, "TenantUniqueId", tenantUniqueId);
                        }
                    }
                }
            }
        }

        public void UpdateConnectionStatus(out Int32 responsecode)
        {
            // Unguarded forward. The code comes straight from the API.
            _api.UpdateConnectionStatus(out responsecode);
        }

        public bool ServiceAvailable()
        {
            // Unguarded check that asks the API directly, so it still works while the breaker is
            // open.
            return _api.ServiceAvailable();
        }

        /// <summary>
        /// Scans the whole list and reports true if any tenant's unique id equals the given one.
        /// </summary>
        private bool IsKnownTenantUniqueId(string tenantId, IList<ApiModels.Tenant> tenants)
        {
            bool found = false;
            foreach (ApiModels.Tenant t in tenants)
            {
                if (t.tenantUniqueId == tenantId)
                    found = true;
            }
            return found;
        }

        /// <summary>
        /// Resolves documentid URIs through the API and hands back every other URI unchanged with
        /// 200.
        /// </summary>
        public string GetTemporaryUrl(string uriStr, out Int32 responsecode)
        {
            responsecode = (Int32) System.Net.HttpStatusCode.ServiceUnavailable;
            if (boStopAllApiRequests)
                return null;
            try
            {
                Uri uri = new Uri(uriStr);
                responsecode = (Int32) System.Net.HttpStatusCode.OK;
                if (uri.Scheme.ToLower() == "documentid" && uri.Segments.Length == 3)
                {
                    string fileId = uri.Segments[1].Replace("/", "");
                    return _api.GetTemporaryUrl(fileId, uri.Segments[2], out responsecode);
                }

                return uriStr;
            }
            catch (Exception)
            {
                ExceptionHandler();
                throw;
            }
        }

        /// <summary>
        /// Permission and role checks pass the SignalR connection, which may be null, on to the
        /// API. While stopped, this check reports false.
        /// </summary>
        public bool CheckUserPermission(string ProjectID, UserPermission permission, out Int32 responsecode)
        {
            responsecode = (Int32)System.Net.HttpStatusCode.ServiceUnavailable;
            if (boStopAllApiRequests)
                return false;
            try
            {
                return _api.CheckUserPermission(ProjectID, permission, SignalR, out responsecode);
            }
            catch (Exception)
            {
                ExceptionHandler();
                throw;
            }
        }

        /// <summary>
        /// Same guard. While stopped it returns null rather than an empty list.
        /// </summary>
        public List<UserPermission> GetUserPermissions(string ProjectID, out Int32 responsecode)
        {
            responsecode = (Int32)System.Net.HttpStatusCode.ServiceUnavailable;
            if (boStopAllApiRequests)
                return null;
            try
            {
                return _api.GetUserPermissions(ProjectID, SignalR, out responsecode);
            }
            catch (Exception)
            {
                ExceptionHandler();
                throw;
            }
        }

        /// <summary>
        /// Guarded role check. While stopped it reports false, the same as a missing role.
        /// </summary>
        public bool CheckUserRole(string ProjectID, UserRole role, out Int32 responsecode)
        {
            responsecode = (Int32)System.Net.HttpStatusCode.ServiceUnavailable;
            if (boStopAllApiRequests)
                return false;
            try
            {
                return _api.CheckUserRole(ProjectID, role, SignalR, out responsecode);
            }
            catch (Exception)
            {
                ExceptionHandler();
                throw;
            }
        }

        /// <summary>
        /// Same guard as GetUserPermissions, returning null while stopped.
        /// </summary>
        public List<UserRole> GetUserRoles(string ProjectID, out Int32 responsecode)
        {
            responsecode = (Int32)System.Net.HttpStatusCode.ServiceUnavailable;
            if (boStopAllApiRequests)
                return null;
            try
            {
                return _api.GetUserRoles(ProjectID, SignalR, out responsecode);
            }
            catch (Exception)
            {
                ExceptionHandler();
                throw;
            }
        }

        /// <summary>
        /// Guarded call. AddUserRole uses it to obtain the current user's unique id.
        /// </summary>
        public UserDetails GetUserDetails(out Int32 responsecode)
        {
            responsecode = (Int32)System.Net.HttpStatusCode.ServiceUnavailable;
            if (boStopAllApiRequests)
                return null;
            try
            {
                return _api.GetUserDetails(out responsecode);
            }
            catch (Exception)
            {
                ExceptionHandler();
                throw;
            }
        }

        /// <summary>
        /// While stopped this reports true rather than false, so callers treat measurements as
        /// present.
        /// </summary>
        public bool AnyMeasurementsExistsForFileId(string projectId, string fileId, string fileIdInternal, out Int32 responsecode)
        {
            responsecode = (Int32)System.Net.HttpStatusCode.ServiceUnavailable;
            if (boStopAllApiRequests)
                return true;
            try
            {
                return _api.AnyMeasurementsExistsForFileId(projectId, fileId, fileIdInternal, out responsecode);
            }
            catch (Exception)
            {
                ExceptionHandler();
                throw;
            }
        }

        /// <summary>
        /// Void guarded delete. While stopped nothing is deleted and the code stays 503.
        /// </summary>
        public void DeleteAllMeasurementsForFileId(string projectId, string fileId, string fileIdInternal, out Int32 responsecode)
        {
            responsecode = (Int32)System.Net.HttpStatusCode.ServiceUnavailable;
            if (boStopAllApiRequests)
                return;
            try
            {
                _api.DeleteAllMeasurementsForFileId(projectId, fileId, fileIdInternal, out responsecode);
            }
            catch (Exception)
            {
                ExceptionHandler();
                throw;
            }
        }

        /// <summary>
        /// Void guarded delete of a single measurement, addressed by its full id path.
        /// </summary>
        public void DeleteMeasurement(string ProjectID, string ContractId, string PostID, string id, out Int32 responsecode)
        {
            responsecode = (Int32)System.Net.HttpStatusCode.ServiceUnavailable;
            if (boStopAllApiRequests)
                return;
            try
            {
                _api.DeleteMeasurement(ProjectID, ContractId, PostID, id, out responsecode);
            }
            catch (Exception)
            {
                ExceptionHandler();
                throw;
            }
        }

        /// <summary>
        /// Empties the stored user and tenant ids and closes the connection. It then clears the
        /// API's cached roles, permissions and user details before logging out of the API.
        /// </summary>
        public void Logout()
        {
            StringUtils.WriteReg(Auth.RegistryKey, "ProviderSpecificTenantId", "");
            StringUtils.WriteReg(Auth.RegistryKey, "TenantUniqueId", "");
            StringUtils.WriteReg(Auth.RegistryKey, "UserName", "");
            CloseSignalRConnection();
            _api.ClearCachedRolesAndPermissions();
            _api.ClearCachedUserDetails();
            _api.Logout();
        }

        public void SetTenantUniqueId(string tenantUniqueId)
        {
            // Order matters. The tenant must be set on the API before the connection is built from
            // _api.TenantUniqueId, handlers must attach to that new instance, and the role
            // subscription comes last.
            _api.SetTenantUniqueId(tenantUniqueId);
            SetupSignalRConnection();
            AddSignalREventHandlers();
            SetupSignalRSubscriptions();
        }

        private void SetupSignalRSubscriptions()
        {
            // Only the role subscription is made here; project subscriptions come from SetProject.
            // A failure is ignored, which leaves the connection without role updates.
            if (SignalR != null)
            {
                try
                {
                    SignalR.SubscribeToRoles();
                }
                catch
                {
                    // Ignore for now
                }
            }
        }

        public void CloseSignalRConnection()
        {
            // Tell connection not to try and reconnect
            try
            {
                // Can run repeatedly: with no connection, Dispose is skipped. The field is set to
                // null afterwards even when Dispose throws.
                m_signalR?.Dispose();
            }
            catch (Exception ex)
            {
                Logger.Error("SignalR error: ", ex);
            }
            m_signalR = null;
        }

        /// <summary>
        /// Replaces any existing connection, or leaves none when SignalR is disabled in settings.
        /// Handlers and subscriptions are not carried over, so AddSignalREventHandlers and the
        /// subscriptions must be set up again afterwards.
        /// </summary>
        public void SetupSignalRConnection()
        {
            // Close any previous SignalR connection 
            CloseSignalRConnection();

            // Only if opted into
            if (!Properties.Settings.Default.enableSignalR)
                return;

            try
            {
                // The token is supplied through a callback to the API's non-dialog token method
                // instead of as a single value. A constructor failure is logged and leaves the
                // field null.
                m_signalR = new SignalRConnection(TerSettings.NotificationsApiUrl, _api.TenantUniqueId,
                            () => { return _api.GetBearerToken(false); });
            }
            catch (Exception ex)
            {
                Logger.Error("SignalR error: ", ex);
            }
        }

        /// <summary>
        /// Calling this twice on the same connection attaches every handler twice, so each event
        /// would then be handled twice.
        /// </summary>
        public void AddSignalREventHandlers()
        {
            if (SignalR != null)
            {
                SignalR.OnDisconnect += OnDisconnect;
                SignalR.OnRolesAdded += OnRolesAdded;
                SignalR.OnRolesRemoved += OnRolesRemoved;

                SignalR.OnContractsAdded += OnContractsAdded;
                SignalR.OnContractsUpdated += OnContractsUpdated;
                SignalR.OnContractsRemoved += OnContractsRemoved;
                SignalR.OnPostsAdded += OnPostsAdded;
                SignalR.OnPostsUpdated += OnPostsUpdated;
                SignalR.OnPostsRemoved += OnPostsRemoved;

                SignalR.OnMetrixFilesUpdatedEvent += OnMetrixFilesUpdatedEvent;
            }
        }

        private void OnRolesAdded(RolesAddedEvent e)
        {
            // Role events are forwarded to the API client. The contract and post events below only
            // raise the reload flag and pass none of their data on.
            _api.HandleRolesAdded(e);
        }

        private void OnRolesRemoved(RolesRemovedEvent e)
        {
            _api.HandleRolesRemoved(e);
        }

        private void OnPostsRemoved(Volue.Infrastructure.GeminiConnected.SignalR.Models.Projects.PostsRemovedEvent obj)
        {
            boContractPostsNeedReload = true;
        }

        private void OnPostsUpdated(Volue.Infrastructure.GeminiConnected.SignalR.Models.Projects.PostsUpdatedEvent obj)
        {
            boContractPostsNeedReload = true;
        }

        private void OnPostsAdded(Volue.Infrastructure.GeminiConnected.SignalR.Models.Projects.PostsAddedEvent obj)
        {
            boContractPostsNeedReload = true;
        }

        private void OnMetrixFilesUpdatedEvent(Volue.Infrastructure.GeminiConnected.SignalR.Models.Projects.MetrixFileUpdatedEvent @event)
        {
            // Invalidates the single Metrix cache entry under the lock. The event is not
            // inspected, so a change in any project clears it.
            lock (_cacheLock)
            {
                InvalidateCache();
            }
        }

        private void OnContractsRemoved(Volue.Infrastructure.GeminiConnected.SignalR.Models.Projects.ContractsRemovedEvent obj)
        {
            boContractPostsNeedReload = true;
        }

        private void OnContractsUpdated(Volue.Infrastructure.GeminiConnected.SignalR.Models.Projects.ContractsUpdatedEvent obj)
        {
            boContractPostsNeedReload = true;
        }

        private void OnContractsAdded(Volue.Infrastructure.GeminiConnected.SignalR.Models.Projects.ContractsAddedEvent obj)
        {
            boContractPostsNeedReload = true;
        }

        private void OnDisconnect(DisconnectEvent e)
        {
            // Post, contract and role change events may have been missed while offline, so a
            // reload is asked for and cached roles are dropped.
            boContractPostsNeedReload = true;
            // Clears the API's cached roles and permissions in addition to raising the reload
            // flag.
            _api.ClearCachedRolesAndPermissions();
        }

        /// <summary>
        /// Checks if the user has a token
        /// </summary>
        /// <returns></returns>
        public bool IsLoggedIn()
        {
            return _api.IsLoggedIn();
        }

        public List<ApiModels.User> GetUsersInProject(string projectId, out Int32 responsecode)
        {
            // Unguarded forward with no breaker check and no exception counting.
            return _api.GetUsersInProject(projectId, out responsecode);
        }

        public List<ApplicationModule> GetModules(string projectId, out int responsecode)
        {
            // Unguarded forward. SetProject uses it to decide whether to subscribe to Metrix
            // changes.
            return _api.GetModules(projectId, out responsecode);
        }
        
        public void AddUserRole(string projectID, UserRole userRole, out Int32 responsecode)
        {
            // Looks up the current user and adds the role for them. The second call overwrites the
            // code from the first.
            UserDetails userDetails = GetUserDetails(out responsecode);
            _api.AddUserRole(projectID, userDetails.userUniqueId, userRole, out responsecode);
        }

        private void InvalidateCache()
        {
            // Callers hold _cacheLock. On its own, this only clears the entry and resets the
            // timestamp.
            _cacheMetrixFilesAndCorrelations = null;
            _lastMetrixFilesAndCorrelationsDownload = DateTime.MinValue;
        }

        public void SetMetrixFileInfo(string projectId, string fileId, MetrixFileInfo metrixFileInfo, out Int32 responsecode)
        {
            responsecode = (Int32)System.Net.HttpStatusCode.ServiceUnavailable;
            if (boStopAllApiRequests)
                return;
            try
            {
                // The write and the invalidation run together under the lock, so a cache refill
                // cannot slip in between them. If the API call throws, the invalidation is
                // skipped.
                lock (_cacheLock)
                {
                    _api.SetMetrixFileInfo(projectId, fileId, metrixFileInfo, out responsecode);
                    InvalidateCache();
                }
            }
            catch (Exception)
            {
                ExceptionHandler();
                throw;
            }
        }

        public void SetMetrixCorrelatedFiles(string projectId, string fileIdEstimated, string fileIdActual, out Int32 responsecode)
        {
            responsecode = (Int32)System.Net.HttpStatusCode.ServiceUnavailable;
            if (boStopAllApiRequests)
                return;

            try
            {
                // Same pattern as SetMetrixFileInfo: write, then invalidate, both under the lock.
                lock (_cacheLock)
                {
                    _api.SetMetrixCorrelatedFiles(projectId, fileIdEstimated, fileIdActual, out responsecode);
                    InvalidateCache();
                }
            }
            catch (Exception)
            {
                ExceptionHandler();
                throw;
            }
        }

        public void DeleteMetrixCorrelatedFiles(string projectId, string fileId, out Int32 responsecode)
        {
            responsecode = (Int32)System.Net.HttpStatusCode.ServiceUnavailable;
            if (boStopAllApiRequests)
                return;
            try
            {
                // Same pattern: the delete and the invalidation share one lock section.
                lock (_cacheLock)
                {
                    _api.DeleteMetrixCorrelatedFiles(projectId, fileId, out responsecode);
                    InvalidateCache();
                }
            }
            catch (Exception)
            {
                ExceptionHandler();
                throw;
            }
        }

        /// <summary>
        /// Uncached, guarded download. GetMetrixFilesAndCorrelationsCached wraps it, while
        /// GetMetrixCorrelatedFileId calls it directly.
        /// </summary>
        public MetrixFilesAndCorrelations GetMetrixFilesAndCorrelations(string projectId, string partition, out Int32 responsecode)
        {
            responsecode = (Int32)System.Net.HttpStatusCode.ServiceUnavailable;
            if (boStopAllApiRequests)
                return null;
            try
            {
                return _api.GetMetrixFilesAndCorrelations(projectId, partition, out responsecode);
            }
            catch (Exception)
            {
                ExceptionHandler();
                throw;
            }
        }

        /// <summary>
        /// Holds a single cache entry, for the project and partition of the last download; a call
        /// for another project or partition downloads again. A null result is stored too, so every
        /// later call retries the download.
        /// </summary>
        private MetrixFilesAndCorrelations GetMetrixFilesAndCorrelationsCached(string projectId, string partition, out Int32 responsecode)
        {
            // 200 stands when the cached entry is reused. A refresh replaces it with the
            // download's code, which is 503 while stopped.
            responsecode = (Int32) System.Net.HttpStatusCode.OK;
            MetrixFilesAndCorrelations result;

            lock (_cacheLock)
            {
                // Refresh when the entry is empty, older than 15 minutes, or for another project
                // or partition. Example: after a download at 10:00 UTC, a call at 10:14 reuses the
                // entry and a call at 10:16 downloads again.
                if (_cacheMetrixFilesAndCorrelations == null || _lastMetrixFilesAndCorrelationsDownload < DateTime.UtcNow.AddMinutes(-15)
                    || _cacheMetrixProjectId != projectId || _cacheMetrixPartition != partition)
                {
                    // An exception from the download leaves the lock with the old fields
                    // unchanged.
                    _cacheMetrixFilesAndCorrelations = GetMetrixFilesAndCorrelations(projectId, partition, out responsecode);
                    _lastMetrixFilesAndCorrelationsDownload = DateTime.UtcNow;
                    _cacheMetrixProjectId = projectId;
                    _cacheMetrixPartition = partition;
                }
                // Read under the lock, which an invalidation may take right after.
                result = _cacheMetrixFilesAndCorrelations;
            }
            return result;
        }

        public List<MetrixCorrelation> GetMetrixCorrelations(string projectId, string partition, out Int32 responsecode)
        {
            responsecode = (Int32)System.Net.HttpStatusCode.ServiceUnavailable;
            // The preset 503 is immediately overwritten by the code from the cache call.
            MetrixFilesAndCorrelations filesCorrelations = GetMetrixFilesAndCorrelationsCached(projectId, partition, out responsecode);
            if (filesCorrelations != null)
            {
                return filesCorrelations.FilesCorrelations;
            }
            
            // A missing entry gives 404 and an empty list rather than null.
            responsecode = (Int32)System.Net.HttpStatusCode.NotFound;
            return new List<MetrixCorrelation>();
        }

        /// <summary>
        /// Searches the cached files by ConnectedFileId and returns the first match. It returns
        /// null when the entry or the file is missing, with the code left as the cache call set it.
        /// </summary>
        public MetrixFileInfo GetMetrixFileInfo(string projectId, string partition, string fileId, out Int32 responsecode)
        {
            responsecode = (Int32)System.Net.HttpStatusCode.ServiceUnavailable;
            MetrixFilesAndCorrelations filesAndCorrelations = GetMetrixFilesAndCorrelationsCached(projectId, partition, out responsecode);
            if (filesAndCorrelations != null)
            {
                foreach (MetrixFileInfo metrixFileInfo in filesAndCorrelations.Files)
                {
                    if (metrixFileInfo.ConnectedFileId == fileId)
                    {
                        return metrixFileInfo;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Finds the other side of a correlation from a fresh, uncached download. For a pair with
        /// estimated E1 and actual A1, asking for A1 returns E1 and asking for E1 returns A1. The
        /// first pair that contains the id wins.
        /// </summary>
        public string GetMetrixCorrelatedFileId(string projectId, string partition, string fileId, out Int32 responsecode)
        {
            responsecode = (Int32)System.Net.HttpStatusCode.ServiceUnavailable;
            MetrixFilesAndCorrelations filesCorrelations = GetMetrixFilesAndCorrelations(projectId, partition, out responsecode);
            if (filesCorrelations != null)
            {
                foreach (MetrixCorrelation metrixFileInfo in filesCorrelations.FilesCorrelations)
                {
                    if (metrixFileInfo.ActualFileConnectedId == fileId)
                    {
                        return metrixFileInfo.EstimatedFileConnectedId;
                    }
                    else if (metrixFileInfo.EstimatedFileConnectedId == fileId)
                    {
                        return metrixFileInfo.ActualFileConnectedId;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Guarded create of an estimated quantity, returning null with 503 while stopped.
        /// </summary>
        public Measurement NewEstimatedQuantity(string projectId, string contractId, string postId, Measurement measurement, out Int32 responsecode)
        {
            responsecode = (Int32)System.Net.HttpStatusCode.ServiceUnavailable;
            if (boStopAllApiRequests)
                return null;
            try
            {
                return _api.NewEstimatedQuantity(projectId, contractId, postId, measurement, out responsecode);
            }
            catch (Exception)
            {
                ExceptionHandler();
                throw;
            }
        }

        /// <summary>
        /// Void guarded delete of the estimated quantities linked to a file id.
        /// </summary>
        public void DeleteEstimatedQuantities(string projectId, string fileId, out Int32 responsecode)
        {
            responsecode = (Int32)System.Net.HttpStatusCode.ServiceUnavailable;
            if (boStopAllApiRequests)
                return;
            try
            {
                _api.DeleteEstimatedQuantities(projectId, fileId, out responsecode);
            }
            catch (Exception)
            {
                ExceptionHandler();
                throw;
            }
        }

        /// <summary>
        /// Guarded fetch of all estimated quantities in a project.
        /// </summary>
        public List<Measurement> GetEstimatedQuantities(string projectId, out Int32 responsecode)
        {
            responsecode = (Int32)System.Net.HttpStatusCode.ServiceUnavailable;
            if (boStopAllApiRequests)
                return null;
            try
            {
                return _api.GetEstimatedQuantities(projectId, out responsecode);
            }
            catch (Exception)
            {
                ExceptionHandler();
                throw;
            }
        }

        /// <summary>
        /// Guarded create of an actual quantity, mirroring NewEstimatedQuantity.
        /// </summary>
        public Measurement NewActualQuantity(string projectId, string contractId, string postId, Measurement measurement, out Int32 responsecode)
        {
            responsecode = (Int32)System.Net.HttpStatusCode.ServiceUnavailable;
            if (boStopAllApiRequests)
                return null;
            try
            {
                return _api.NewActualQuantity(projectId, contractId, postId, measurement, out responsecode);
            }
            catch (Exception)
            {
                ExceptionHandler();
                throw;
            }
        }

        /// <summary>
        /// Void guarded delete of the actual quantities linked to a file id.
        /// </summary>
        public void DeleteActualQuantities(string projectId, string fileId, out Int32 responsecode)
        {
            responsecode = (Int32)System.Net.HttpStatusCode.ServiceUnavailable;
            if (boStopAllApiRequests)
                return;
            try
            {
                _api.DeleteActualQuantities(projectId, fileId, out responsecode);
            }
            catch (Exception)
            {
                ExceptionHandler();
                throw;
            }
        }

        /// <summary>
        /// Guarded fetch of all actual quantities in a project.
        /// </summary>
        public List<Measurement> GetActualQuantities(string projectId, out Int32 responsecode)
        {
            responsecode = (Int32)System.Net.HttpStatusCode.ServiceUnavailable;
            if (boStopAllApiRequests)
                return null;
            try
            {
                return _api.GetActualQuantities(projectId, out responsecode);
            }
            catch (Exception)
            {
                ExceptionHandler();
                throw;
            }
        }

        /// <summary>
        /// Guarded call that unwraps the HistoricalActualMeasurements list from the response.
        /// </summary>
        public List<HistoricalQuantity> GetActualHistoricalQuantities(string projectId, string contractId, string postId, string fileId, out Int32 responsecode)
        {
            responsecode = (Int32)System.Net.HttpStatusCode.ServiceUnavailable;
            if (boStopAllApiRequests)
                return null;
            try
            {
                return _api.GetActualHistoricalQuantities(projectId, contractId, postId, fileId, out responsecode).HistoricalActualMeasurements;
            }
            catch (Exception)
            {
                ExceptionHandler();
                throw;
            }
        }

        /// <summary>
        /// Void guarded delete of one historical actual quantity by its id.
        /// </summary>
        public void DeleteActualHistoricalQuantity(string projectId, string contractId, string postId, string historicalQuantityId, out Int32 responsecode)
        {
            responsecode = (Int32)System.Net.HttpStatusCode.ServiceUnavailable;
            if (boStopAllApiRequests)
                return;
            try
            {
                _api.DeleteActualHistoricalQuantity(projectId, contractId, postId, historicalQuantityId, out responsecode);
            }
            catch (Exception)
            {
                ExceptionHandler();
                throw;
            }
        }

        /// <summary>
        /// Forwards the geometries together with the file revision, checksum and EPSG id unchanged.
        /// The Metrix cache is not invalidated here.
        /// </summary>
        public void PutMetrixModel(List<MetrixModelGeometry> metrixModelGeometries, string projectId, string fileId, int fileRevision, string checksum, int epsgId, out Int32 responsecode)
        {
            responsecode = (Int32)System.Net.HttpStatusCode.ServiceUnavailable;
            if (boStopAllApiRequests)
                return;
            try
            {
                _api.PutMetrixModel(metrixModelGeometries, projectId, fileId, fileRevision, checksum, epsgId, out responsecode);
            }
            catch (Exception)
            {
                ExceptionHandler();
                throw;
            }
        }

        /// <summary>
        /// Same forwarding as PutMetrixModel, but attached to one estimated measurement.
        /// </summary>
        public void PutEstimatedQuantityGeometry(List<MetrixModelGeometry> metrixModelGeometries, string projectId, string contractId, string postId, string estimatedMeasurementId, int fileRevision, string checksum, int epsgId, out Int32 responsecode)
        {
            responsecode = (Int32)System.Net.HttpStatusCode.ServiceUnavailable;
            if (boStopAllApiRequests)
                return;
            try
            {
                _api.PutEstimatedQuantityGeometry(metrixModelGeometries, projectId, contractId, postId, estimatedMeasurementId, fileRevision, checksum, epsgId, out responsecode);
            }
            catch (Exception)
            {
                ExceptionHandler();
                throw;
            }
        }

        /// <summary>
        /// Same forwarding, attached to one actual measurement.
        /// </summary>
        public void PutActualQuantityGeometry(List<MetrixModelGeometry> metrixModelGeometries, string projectId, string contractId, string postId, string actualMeasurementId, int fileRevision, string checksum, int epsgId, out Int32 responsecode)
        {
            responsecode = (Int32)System.Net.HttpStatusCode.ServiceUnavailable;
            if (boStopAllApiRequests)
                return;
            try
            {
                _api.PutActualQuantityGeometry(metrixModelGeometries, projectId, contractId, postId, actualMeasurementId, fileRevision, checksum, epsgId, out responsecode);
            }
            catch (Exception)
            {
                ExceptionHandler();
                throw;
            }
        }

        /// <summary>
        /// Guarded revision lookup for an estimated measurement's geometry, returning null while
        /// stopped.
        /// </summary>
        public MetrixModelRevision GetEstimatedQuantityGeometryRevision(string projectId, string contractId, string postId, string estimatedMeasurementId, out Int32 responsecode)
        {
            responsecode = (Int32)System.Net.HttpStatusCode.ServiceUnavailable;
            if (boStopAllApiRequests)
                return null;
            try
            {
                return _api.GetEstimatedQuantityGeometryRevision(projectId, contractId, postId, estimatedMeasurementId, out responsecode);
            }
            catch (Exception)
            {
                ExceptionHandler();
                throw;
            }
        }

        /// <summary>
        /// Guarded revision lookup for an actual measurement's geometry.
        /// </summary>
        public MetrixModelRevision GetActualQuantityGeometryRevision(string projectId, string contractId, string postId, string actualMeasurementId, out Int32 responsecode)
        {
            responsecode = (Int32)System.Net.HttpStatusCode.ServiceUnavailable;
            if (boStopAllApiRequests)
                return null;
            try
            {
                return _api.GetActualQuantityGeometryRevision(projectId, contractId, postId, actualMeasurementId, out responsecode);
            }
            catch (Exception)
            {
                ExceptionHandler();
                throw;
            }
        }

        /// <summary>
        /// Void guarded delete of a file's model. Like the puts, it does not touch the Metrix
        /// cache.
        /// </summary>
        public void DeleteMetrixModel(string projectId, string fileId, out Int32 responsecode)
        {
            responsecode = (Int32)System.Net.HttpStatusCode.ServiceUnavailable;
            if (boStopAllApiRequests)
                return;
            try
            {
                _api.DeleteMetrixModel(projectId, fileId, out responsecode);
            }
            catch (Exception)
            {
                ExceptionHandler();
                throw;
            }
        }

        /// <summary>
        /// Guarded revision lookup for a file's model, returning null with 503 while stopped.
        /// </summary>
        public MetrixModelRevision GetMetrixModelRevision(string projectId, string fileId, out Int32 responsecode)
        {
            responsecode = (Int32)System.Net.HttpStatusCode.ServiceUnavailable;
            if (boStopAllApiRequests)
                return null;
            try
            {
                return _api.GetMetrixModelRevision(projectId, fileId, out responsecode);
            }
            catch (Exception)
            {
                ExceptionHandler();
                throw;
            }
        }
    }
}
