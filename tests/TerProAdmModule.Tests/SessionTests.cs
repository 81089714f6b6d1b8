/*
 * Each test checks how the notification connection behaves, using a worker of its own so it has a
 * SignalR connection apart from the shared session. TestService.Post writes to the service as
 * another client would. Notifications arrive asynchronously, so each effect is polled with WaitFor
 * rather than asserted at once. Every test ends with CloseSignalRConnection so no connection
 * outlives its test.
 */
using System.Linq;
using Microsoft.AspNetCore.SignalR.Client;
using TerProAdmModule.ApiModels;
using Xunit;

namespace TerProAdmModule.Tests
{
    public class SessionTests
    {
        /// <summary>
        /// TestService.SignIn runs first so the shared sign-in exists. Login then has to come
        /// before SetTenantUniqueId, because the first test shows the connection and role
        /// subscription are in place only after the tenant id is set.
        /// </summary>
        private static ProAdmWorkerClass NewSession()
        {
            TestService.SignIn();
            var worker = new ProAdmWorkerClass(TestService.Url);
            worker.Login(TestService.User, TestService.Tenant, out _);
            worker.SetTenantUniqueId(TestService.Tenant);
            return worker;
        }

        [Fact]
        public void SetTenantUniqueIdConnectsAndSubscribesToRoleChanges()
        {
            var worker = NewSession();

            Assert.Equal(HubConnectionState.Connected, worker.SignalR.ConnectionState);
            Assert.True(worker.SignalR.HasActiveRoleSubscription());

            // The same `roles` collection is polled after the write. The test therefore expects
            // the notification to update this list in place; reading the roles again would not
            // show that.
            var roles = worker.GetUserRoles("p1", out _);
            TestService.Post("t1/projects/p1/users/u1/roles", "[\"Surveyor\"]");
            Assert.True(TestService.WaitFor(() => roles.Contains(UserRole.Surveyor)));
            // Gaining the Surveyor role is expected to grant CreateMeasurements in p1.
            Assert.Contains(UserPermission.CreateMeasurements, worker.GetUserPermissions("p1", out _));
            worker.CloseSignalRConnection();
        }

        [Fact]
        public void APostChangeAsksForAReloadUntilThePostsAreReadAgain()
        {
            var worker = NewSession();
            worker.SetProject("p3");
            // Opening p3 leaves no reload pending, so the flag set below can come only from the
            // notification.
            Assert.False(worker.ContractPostNeedReload);

            TestService.Post("t1/projects/p3/contracts/c9/posts", "{\"postNumber\":\"9\",\"title\":\"Late post\",\"postNumberParts\":[]}");
            Assert.True(TestService.WaitFor(() => worker.ContractPostNeedReload));

            // The handler waits up to 20 seconds, on its own thread, for a visible form whose type
            // name contains "MessageBox" and closes it. If GetAllPosts opens such a box, the call
            // is not left blocked.
            Ui.OnWindow(f => f.GetType().Name.Contains("MessageBox"), f => f.Close());
            worker.GetAllPosts(true, "p3");
            // Reading the posts again clears the flag.
            Assert.False(worker.ContractPostNeedReload);

            // A second post sets the flag again, so it is not raised only once per session.
            TestService.Post("t1/projects/p3/contracts/c9/posts", "{\"postNumber\":\"11\",\"title\":\"Later still\",\"postNumberParts\":[]}");
            Assert.True(TestService.WaitFor(() => worker.ContractPostNeedReload));
            worker.CloseSignalRConnection();
        }

        [Fact]
        public void ADisconnectAsksForAReload()
        {
            var worker = NewSession();

            // The service drops the connection without any post being written. The disconnect
            // alone is expected to set the reload flag.
            TestService.Post("notifications/abort", "");

            Assert.True(TestService.WaitFor(() => worker.ContractPostNeedReload));
            worker.CloseSignalRConnection();
        }

        [Fact]
        public void PostSubscriptionsComeBackAfterAReconnect()
        {
            var worker = NewSession();
            worker.SetProject("p3");
            int postEvents = 0, disconnects = 0;
            worker.SignalR.OnPostsAdded += e => postEvents++;
            worker.SignalR.OnDisconnect += e => disconnects++;

            TestService.Post("notifications/abort", "");

            // Exactly one disconnect must be seen before reconnection is checked.
            Assert.True(TestService.WaitFor(() => disconnects == 1));
            // The wait is 20 seconds instead of the default 10, and the condition needs both a
            // connected state and a restored role subscription.
            Assert.True(TestService.WaitFor(() => worker.SignalR.ConnectionState == HubConnectionState.Connected && worker.SignalR.HasActiveRoleSubscription(), 20));
            // One OnPostsAdded event for p3 after the reconnect shows the post subscription came
            // back without SetProject being called again.
            TestService.Post("t1/projects/p3/contracts/c9/posts", "{\"postNumber\":\"10\",\"title\":\"Later post\",\"postNumberParts\":[]}");
            Assert.True(TestService.WaitFor(() => postEvents == 1));
            worker.CloseSignalRConnection();
        }
    }
}
