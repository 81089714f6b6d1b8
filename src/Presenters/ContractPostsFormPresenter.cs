/*
 * Drives the contract posts dialog. The constructor wires the view's events, runs a permission
 * check and fills the view from the module data cached in MemStorage. When the form is shown, the
 * project list is fetched from the API on a background task if the network is up; otherwise it is
 * read from local JSON files in the working directory. Saving merges the view's posts back into
 * the cached module data. Progress goes to the view's status text, and failures show a toast that
 * a one-shot timer clears after three seconds.
 */
namespace TerProAdmModule.Presenters
{
    using ApiModels;
    using System;
    using System.Collections.Generic;
    using System.Timers;

    using TerProAdmModule.Utils;
    using TerProAdmModule.Views;
    using Models;
    using TerProAdmModule.Resources;
    using System.Windows.Forms;
    using System.Linq;
    using System.Threading.Tasks;

    public class ContractPostsFormPresenter
    {
        private readonly IContractPostsForm _view;

        private readonly ProjectsApi _api;
        private readonly SignalRConnection _signalR;
        private readonly HelpAction _helpAction;
        private readonly System.Timers.Timer _toastTimer;

        /// <summary>
        /// The permission checked by both the constructor and _view_ValidateChangeProject.
        /// </summary>
        private UserPermission ProjectPermission = UserPermission.UpdateProjects;

        public ContractPostsFormPresenter(IContractPostsForm view, ProjectsApi api, SignalRConnection signalR, HelpAction helpAction, string projectId,
            string contractId)
        {
            _view = view;
            _api = api;
            _signalR = signalR;
            _helpAction = helpAction;
            // With AutoReset false, Elapsed fires once, 3000 ms after each Start, and clears the
            // status text. Elapsed runs on a thread-pool thread, not on the UI thread.
            _toastTimer = new System.Timers.Timer() { Interval = 3000, AutoReset = false };
            _toastTimer.Elapsed += _toastTimer_Tick;

            _view.ContractPostsSaved += _view_ContractPostsSaved;
            _view.FormShown += _view_FormShown;
            _view.HelpShown += _view_HelpShown;

            if (!string.IsNullOrEmpty(projectId))
            {
                var moduleData = MemStorage.Instance.GetData(projectId, false);
                try
                {
                    // The result of this check and any exception it throws are discarded, and the
                    // view is initialized from the cached data either way.
                    _api.CheckUserPermission(moduleData.Project.Id, ProjectPermission, _signalR, out int statusCode);
                }
                catch
                {
                }
                _view.Initialize(moduleData.Project, moduleData.Contracts, moduleData.ContractPosts);
            }
        }

        private void _view_ValidateChangeProject(object sender, ProjectEventArgs e)
        {
            try
            {
                // The project change is cancelled when the permission is refused, and also when
                // the check throws, so a failed check denies the change.
                e.Canceled = !_api.CheckUserPermission(e.ProjectId, ProjectPermission, _signalR, out int statusCode);
            }
            catch
            {
                e.Canceled = true;
            }
        }

        private void _toastTimer_Tick(object sender, EventArgs e)
        {
            try
            {
                // Any exception the view raises here is swallowed, so a failing clear cannot
                // escape the timer callback.
                _view.ClearStatusText();
            }
            catch (Exception)
            {

            }
        }

        private void StartStatusToast(GetText getText)
        {
            // Stopping before starting resets the countdown, so every new message gets the full
            // three seconds even if an earlier toast was still pending.
            if (_toastTimer.Enabled)
            {
                _toastTimer.Stop();
            }
            _toastTimer.Start();
            _view.SetStatusText(getText);
        }

        private void DownloadProjects()
        {
            List<Project> projects;
            try
            {
                // The progress text stays up while the blocking API call runs. It is cleared on
                // success; any failure replaces it with a timed failure toast.
                _view.SetStatusText(() => Strings.UpdatesProjectList);
                projects = _api.GetProjects(out int statusCode);
                _view.UpdateProjects(projects);

                _view.ClearStatusText();
            }
            catch (Exception)
            {
                StartStatusToast(() => Strings.UpdateFailed);
            }
        }

        private Project DownloadProject(string projectId)
        {
            Project project;
            try
            {
                _view.SetStatusText(() => Strings.UpdatesProject);
                project = _api.GetProject(projectId, out int statusCode);
            }
            catch (Exception ex)
            {
                TerLogger.Logger.Error($"Could not download project with projectId {projectId} ErrorMessage: " + ex.Message);
                // A missing project is recognised only by the text StatusCode=NotFound in the
                // exception message; any other failure shows the generic download error. Null is
                // returned on failure, and on success the progress text is left in place.
                if (!string.IsNullOrEmpty(ex.Message) && ex.Message.Contains("StatusCode=NotFound"))
                {
                    StartStatusToast(() => Strings.ProjectNotFound);
                }
                else
                {
                    StartStatusToast(() => Strings.ErrorProjectDownload);
                }

                return null;
            }

            return project;
        }

        private IList<Post> DownloadPosts(string projectId, string contractId)
        {
            IList<Post> posts;
            try
            {
                _view.SetStatusText(() => Strings.FetchesPostList);
                posts = _api.GetPosts(projectId, contractId, out int statusCode);
            }
            catch (Exception ex)
            {
                TerLogger.Logger.Error($"Could not download posts for project {projectId} ErrorMessage: " + ex.Message);
                // The same NotFound test as DownloadProject, here choosing between a
                // missing-postlist message and the generic postlist error; null is returned on
                // failure.
                if (!string.IsNullOrEmpty(ex.Message) && ex.Message.Contains("StatusCode=NotFound"))
                {
                    StartStatusToast(() => Strings.PostlistNotFound);
                }
                else
                { 
                    StartStatusToast(() => Strings.ErrorPostlistDownload);
                }
                return null;
            }

            return posts;
        }

        /// <summary>
        /// Searches the contract list in order by id and returns the first match's prefix, or null
        /// when no id matches.
        /// </summary>
        private string GetContractPrefix(ContractMeta contracts, string id)
        {
            foreach (var contract in contracts.contracts)
            {
                if (contract.Id == id)
                {
                    return contract.Prefix;
                }
            }

            return null;
        }

        /// <summary>
        /// Same search as GetContractPrefix, returning the contract's number instead.
        /// </summary>
        private string GetContractNumber(ContractMeta contracts, string id)
        {
            foreach (var contract in contracts.contracts)
            {
                if (contract.Id == id)
                {
                    return contract.Number;
                }
            }

            return null;
        }
        private void _view_FormShown(object sender, EventArgs e)
        {
            // With a network, projects are fetched on a background task so the dialog is not
            // blocked. Without one, the list comes from local files and the offline notice stays,
            // because no toast timer is started.
            if (NetUtil.GetIsNetworkAvailable())
            {
                Task.Factory.StartNew(() => DownloadProjects());
            }
            else
            {
                _view.UpdateProjects(ReadProjectsFromFile());
                _view.SetStatusText(() => Strings.NetworkUnavailable);
            }
        }

        private void _view_HelpShown(object sender, EventArgs e)
        {
            // The help topic path passed to the help callback; nothing happens when no callback
            // was given.
            _helpAction?.Invoke(@"/dlg/contents/ContractPostsForm");
        }

        private void _view_ContractPostsSaved(object sender, EventArgs e)
        {
            // Nothing is saved until the view has a project.
            if (_view.ProjectInfo == null)
            {
                return;
            }
            // Reads the cached entry for the project, merges the view's posts into it, then stores
            // it again under the same project id.
            var moduleData = MemStorage.Instance.GetData(_view.ProjectInfo.Id, false);
            moduleData.UpdateContractPostData(_view.ProjectInfo, _view.Posts);

            MemStorage.Instance.UpdateData(_view.ProjectInfo.Id, moduleData);
        }

        public DialogResult StartUi()
        {
            try
            {
                // Any exception from showing the dialog is swallowed and reported as
                // DialogResult.None.
                return _view.ShowDialog();
            }
            catch (Exception)
            {
            }
            return DialogResult.None;
        }

        private List<Project> ReadProjectsFromFile()
        {
            // Only the working directory itself is searched, not its subfolders.
            string[] files = System.IO.Directory.GetFiles(System.IO.Directory.GetCurrentDirectory(), "Quantities2_*.json", System.IO.SearchOption.TopDirectoryOnly);
            List<Project> projects = new List<Project>();

            foreach (string file in files)
            {
                var filename = System.IO.Path.GetFileName(file);
                if (!string.IsNullOrEmpty(filename))
                {
                    // The name must split into exactly three parts on underscore, space and dot.
                    // Quantities2_abc.json gives Quantities2, abc and json, so it is read;
                    // Quantities2_a_b.json gives four parts and is skipped.
                    var parts = filename.Split(new char[] { '_', ' ', '.' }, StringSplitOptions.RemoveEmptyEntries);
                    var projectId = parts.Length == 3 ? parts[1] : null;
                    if (projectId != null)
                    {
                        TerLogger.Logger.Info("Reading file: " + file);

                        try
                        {
                            // The project added comes from the file's content, not from the id in
                            // its name. A file that cannot be read or parsed is logged and
                            // skipped.
                            var data = (Models.ProAdmData)Newtonsoft.Json.JsonConvert.DeserializeObject(System.IO.File.ReadAllText(file), typeof(Models.ProAdmData));
                            projects.Add(data.Project);
                        }
                        catch (Exception ex)
                        {
                            TerLogger.Logger.Error("Skipped! Could not read and parse " + file + " (" + ex.Message + ")");
                        }
                    }
                }
            }

            return projects;
        }
    }
}
