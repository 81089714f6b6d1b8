/*
 * Checks the access and document calls of ProAdmIntegration and ProAdmWorkerClass against the test
 * service: saving an attachment and resolving its temporary address, reading permissions, roles,
 * user details and project members, and how roles are cached. xUnit builds a new instance for each
 * test, and the field initializer signs in, so every test runs with a signed-in worker. The role
 * tests depend on call order: read the roles, change them, then compare references with
 * Assert.Same or Assert.NotSame to tell a cached list from a freshly fetched one.
 */
using System.IO;
using System.Linq;
using System.Net;
using TerProAdmModule.ApiModels;
using TerProAdmModule.Properties;
using Xunit;

namespace TerProAdmModule.Tests
{
    public class AccessTests
    {
        private readonly ProAdmWorkerClass _worker = TestService.SignIn();

        [Fact]
        public void ASavedAttachmentIsDownloadedFromItsTemporaryAddress()
        {
            // The file name holds a space, so the asserts below also check that the space survives
            // in the last segment of the returned uri.
            string file = Path.Combine(Path.GetTempPath(), "site notes.txt");
            File.WriteAllText(file, "Measured on site.");

            string uri = ProAdmIntegration.SaveAttachment(file, "p1", out int code);
            string url = ProAdmIntegration.GetTemporaryUrl(uri, out code);

            Assert.StartsWith("documentid:/", uri);
            Assert.EndsWith("/site notes.txt", uri);
            Assert.StartsWith(TestService.Url, url);
            using (var client = new WebClient())
                Assert.Equal("Measured on site.", client.DownloadString(url));
            // An address that does not start with the documentid scheme comes back from
            // GetTemporaryUrl unchanged.
            Assert.Equal("https://example.test/doc.pdf", ProAdmIntegration.GetTemporaryUrl("https://example.test/doc.pdf", out code));
        }

        [Fact]
        public void PermissionsRolesAndMembersAreRead()
        {
            Assert.Contains(UserPermission.UpdateProjects, ProAdmIntegration.GetUserPermissions("p1", out int code));
            // Permissions are also read for BaseApi.GlobalProjectId, not only for a project id.
            Assert.Contains(UserPermission.CreateMeasurements, ProAdmIntegration.GetUserPermissions(BaseApi.GlobalProjectId, out code));
            Assert.Contains(UserRole.ProjectAdministrator, ProAdmIntegration.GetUserRoles("p1", out code));
            Assert.True(_worker.CheckUserPermission("p1", UserPermission.ReadPosts, out code));
            Assert.False(_worker.CheckUserRole("p2", UserRole.ProjectAdministrator, out code));
            Assert.Equal("u1", _worker.GetUserDetails(out code).userUniqueId);
            // The members are compared as an ordered sequence, so the order the service returns
            // them in matters.
            Assert.Equal(new[] { "anna@example.com", "bob@example.com" }, _worker.GetUsersInProject("p1", out code).Select(u => u.userPrincipalName));
        }

        [Fact]
        public void AnAddedRoleIsCachedWithItsPermissionsWhileConnectedAndDroppedOnLogout()
        {
            var roles = ProAdmIntegration.GetUserRoles("p2", out int code);
            var permissions = ProAdmIntegration.GetUserPermissions("p2", out code);
            Assert.DoesNotContain(UserRole.ContractEngineer, roles);

            ProAdmIntegration.AddUserRole("p2", UserRole.ContractEngineer, out code);

            // The same list object comes back, so AddUserRole changed the cached list in place and
            // did not drop it; the roles read before the call now hold the new role.
            Assert.Same(roles, ProAdmIntegration.GetUserRoles("p2", out code));
            Assert.Contains(UserRole.ContractEngineer, roles);
            // The permissions list read before the call has also gained the permissions of the
            // added role.
            Assert.Contains(UserPermission.UpdateMeasurementStatus, permissions);
            ProAdmIntegration.Logout();
            TestService.SignIn();
            // After Logout and a new sign-in, GetUserRoles returns a different list, which shows
            // that logging out clears the cache.
            Assert.NotSame(roles, ProAdmIntegration.GetUserRoles("p2", out code));
        }

        [Fact]
        public void ARoleAddedForAnotherUserLeavesTheCachedRolesAlone()
        {
            ProjectsApi api = TestService.Api();
            var roles = api.GetUserRoles("p2", _worker.SignalR, out int code);
            var permissions = api.GetUserPermissions("p2", _worker.SignalR, out code);

            // The role goes to u2, not to the signed-in user, so the assertions below expect the
            // cached lists of the signed-in user to stay as they were.
            api.AddUserRole("p2", "u2", UserRole.ProjectAdministrator, out code);

            Assert.Equal(200, code);
            Assert.Same(roles, api.GetUserRoles("p2", _worker.SignalR, out code));
            Assert.DoesNotContain(UserRole.ProjectAdministrator, roles);
            Assert.DoesNotContain(UserPermission.UpdateProjects, permissions);
        }

        [Fact]
        public void RolesAreNotCachedWithoutAHubConnection()
        {
            // The hub is switched off only while this worker is created and logs in, and it is
            // switched back on at once so that other tests get a connection.
            Settings.Default.enableSignalR = false;
            var worker = new ProAdmWorkerClass(TestService.Url);
            worker.Login(TestService.User, TestService.Tenant, out _);
            worker.SetTenantUniqueId(TestService.Tenant);
            Settings.Default.enableSignalR = true;

            Assert.Null(worker.SignalR);
            // Two reads give two different lists: without a hub connection, each call fetches the
            // roles again instead of reusing them.
            Assert.NotSame(worker.GetUserRoles("p1", out _), worker.GetUserRoles("p1", out _));
        }
    }
}
