/*
 * Checks sign-in, tenant membership, email checks, silent sign-in from the cache file, logout,
 * error codes and the request breaker. Several tests use new ProAdmWorkerClass instances, so their
 * state does not touch the shared session. Tests that do use the shared session may sign it out,
 * and the constructor repairs that before the next test.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace TerProAdmModule.Tests
{
    public class SignInTests
    {
        /// <summary>
        /// xUnit creates a new instance per test, so this runs before every test. It signs in again
        /// when an earlier test logged out, because logout leaves SignalR null.
        /// </summary>
        public SignInTests() => TestService.SignIn();

        [Fact]
        public void LoginToATenantOfTheUserSignsIn()
        {
            // Logging out first makes Login run from a signed-out state.
            ProAdmIntegration.Logout();
            ProAdmIntegration.Login(TestService.User, TestService.Tenant, out int code);

            Assert.Equal(200, code);
            Assert.True(ProAdmIntegration.IsLoggedIn());
            Assert.Equal(TestService.User, ProAdmIntegration.GetLoggedInUser(out code));
            // The user's tenants are expected to be exactly t1 and t2, in this order.
            Assert.Equal(new[] { "t1", "t2" }, ProAdmIntegration.GetTenants(TestService.User, "", out code).Select(t => t.tenantUniqueId));
        }

        [Fact]
        public void LoginRefusesATenantTheUserIsNotIn()
        {
            var worker = new ProAdmWorkerClass(TestService.Url);
            // t3 is not one of the user's tenants, so the code is 404 and the worker stays signed
            // out.
            worker.Login(TestService.User, "t3", out int code);

            Assert.Equal(404, code);
            Assert.False(worker.IsLoggedIn());
        }

        [Fact]
        public void AnInvalidEmailIsRefusedBeforeAnyRequest()
        {
            // Nothing listens on port 1, so an ArgumentException here shows the address is checked
            // before any request is sent.
            var worker = new ProAdmWorkerClass("http://127.0.0.1:1/");
            Assert.Throws<ArgumentException>(() => worker.GetTenants("not-an-address", "", out _));
        }

        [Fact]
        public void ALaterSignInWithoutDialogIsSilentFromTheCacheFile()
        {
            Assert.True(File.Exists(Auth.CacheFile));
            var worker = new ProAdmWorkerClass(TestService.Url);

            string user = "", tenant = "";
            // With false, no dialog is shown. The ref arguments are filled from the cached
            // sign-in: the test user and tenant t1.
            worker.GetBearerToken(false, ref user, ref tenant);

            Assert.True(worker.IsLoggedIn());
            Assert.Equal(TestService.User, user);
            Assert.Equal("t1", tenant);
        }

        [Fact]
        public void LogoutSignsOutAndDeletesTheCacheFile()
        {
            ProAdmIntegration.Logout();

            Assert.False(ProAdmIntegration.IsLoggedIn());
            // Logout removes the cache file and sets the shared worker's SignalR to null.
            Assert.False(File.Exists(Auth.CacheFile));
            Assert.Null(ProAdmIntegration.GetWorker().SignalR);
        }

        [Fact]
        public void AnUnknownProjectThrowsWithStatusCodeNotFound()
        {
            var ex = Assert.ThrowsAny<Exception>(() => ProAdmIntegration.GetProjectByID("no-such-project", out _));
            // The exception message is expected to carry the HTTP status as "StatusCode=NotFound".
            Assert.Contains("StatusCode=NotFound", ex.Message);
        }

        [Fact]
        public void TheBreakerAnswers503AfterMoreThan50FailuresUntilRequestsAreEnabled()
        {
            // The breaker is tripped on a worker of its own, so the shared session's requests are
            // not affected.
            var worker = new ProAdmWorkerClass(TestService.Url);
            worker.Login(TestService.User, TestService.Tenant, out _);
            worker.SetTenantUniqueId(TestService.Tenant);
            // 51 failed requests is one more than the 50 the breaker allows.
            for (int i = 0; i < 51; i++)
                Assert.ThrowsAny<Exception>(() => worker.GetProject("no-such-project", out _));

            // With the breaker open, even an existing project returns null with code 503 instead
            // of throwing.
            Assert.Null(worker.GetProject("p1", out int code));
            Assert.Equal(503, code);

            // EnableApiRequests resets the breaker, so the same request succeeds again with 200.
            worker.EnableApiRequests();
            Assert.Equal("Main project", worker.GetProject("p1", out code).Name);
            Assert.Equal(200, code);
            worker.CloseSignalRConnection();
        }
    }
}
