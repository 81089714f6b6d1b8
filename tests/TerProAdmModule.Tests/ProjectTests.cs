/*
 * Checks project listing, reading and creation, module filtering, opening and closing a project,
 * and the host-facing calls for language, help and service status. The static ProAdmIntegration
 * calls and the `_worker` calls act on one signed-in session. That works because
 * TestService.SignIn returns ProAdmIntegration.GetWorker(). The assembly disables test
 * parallelization, so this shared session is never used by two tests at once.
 */
using System.Globalization;
using System.Linq;
using System.Threading;
using TerProAdmModule.ApiModels;
using Xunit;

namespace TerProAdmModule.Tests
{
    public class ProjectTests
    {
        /// <summary>
        /// SignIn runs for each test instance and signs in again only when the shared session is
        /// logged out or has no SignalR connection.
        /// </summary>
        private readonly ProAdmWorkerClass _worker = TestService.SignIn();

        [Fact]
        public void ProjectsAreListedReadAndCreated()
        {
            // Only the first three ids are compared, so projects created earlier in the same run
            // (such as by the test below) do not break the check.
            Assert.Equal(new[] { "p1", "p2", "p3" }, ProAdmIntegration.GetProjects(out int code).Select(p => p.Id).Take(3));
            Assert.Equal("Second project", ProAdmIntegration.GetProjectByID("p2", out code).Name);

            // The code must be 200 and the new project must appear in both the full meta list and
            // the user's own list.
            Project created = _worker.CreateProject("New road", "400", out code);

            Assert.Equal(200, code);
            Assert.Contains(_worker.GetProjectsMeta(out code), p => p.Id == created.Id && p.ProjectNumber == "400");
            // The user has roles in p1 and p2, and in the project the user created.
            Assert.Equal(new[] { "p1", "p2", created.Id }, _worker.GetUserProjectsMeta(out code).Select(p => p.Id));
        }

        [Fact]
        public void ModulesKeepOnlyKnownEnabledOnes()
        {
            // For p1 only the two named modules come back, in this order. For p3 the result is an
            // empty sequence, not null.
            Assert.Equal(new[] { "Quantities", "Metrix" }, ProAdmIntegration.GetModules("p1", out _).Select(m => m.ToString()));
            Assert.Empty(ProAdmIntegration.GetModules("p3", out _));
        }

        [Fact]
        public void SetProjectSubscribesToMetrixWhenTheModuleIsOnAndCloseProjectClearsIt()
        {
            // SetProject returns true for p1, and because p1 has Metrix enabled it opens Metrix
            // and post subscriptions for that project id.
            Assert.True(ProAdmIntegration.SetProject("p1"));
            Assert.Contains(_worker.SignalR.GetActiveMetrixSubscriptions(), s => s.ProjectId == "p1");
            Assert.Contains(_worker.SignalR.GetPostSubscriptions(), s => s.ProjectId == "p1");

            // CloseProject empties all three subscription lists, contracts included.
            ProAdmIntegration.CloseProject();

            Assert.Empty(_worker.SignalR.GetActiveMetrixSubscriptions());
            Assert.Empty(_worker.SignalR.GetContractSubscriptions());
            Assert.Empty(_worker.SignalR.GetPostSubscriptions());
        }

        [Fact]
        public void TheHostSetsHelpAndLanguageAndAsksForTheService()
        {
            // Only the UI culture takes the given name; the formatting culture is expected to be
            // "en" afterwards.
            ProAdmIntegration.SetCurrentAppLanguage("nb-NO");
            Assert.Equal("nb-NO", Thread.CurrentThread.CurrentUICulture.Name);
            Assert.Equal("en", Thread.CurrentThread.CurrentCulture.Name);
            // The UI culture is reset so later tests on this thread do not run under nb-NO.
            Thread.CurrentThread.CurrentUICulture = CultureInfo.InvariantCulture;

            string helpKey = null;
            // HelpEventInvoke is expected to pass its key unchanged to the registered callback and
            // return the callback's result.
            ProAdmIntegration.SetCallbacks(key => { helpKey = key; return true; });
            Assert.True(_worker.HelpEventInvoke("/dlg/test"));
            Assert.Equal("/dlg/test", helpKey);

            _worker.UpdateConnectionStatus(out int code);
            Assert.Equal(200, code);
            Assert.True(_worker.ServiceAvailable());
            Assert.Equal("Tenant One", _worker.GetTenantInfo(out code).tenantDisplayName);
        }
    }
}
