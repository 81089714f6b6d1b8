using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using TerProAdmModule;
using TerProAdmModule.Utils;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TerProAdmModule.Tests
{
    /// <summary>
    /// Starts the stand-in server (stubs/Server) on a free loopback port with test-data.json, once
    /// for the test run, and points the module at it the way a host does.
    /// </summary>
    public static class TestService
    {
        public const string User = "anna@example.com";
        public const string Tenant = "t1";
        public static readonly string Url;
        private static readonly Process Server;

        static TestService()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            Url = $"http://127.0.0.1:{port}/";

            string bin = Path.GetDirectoryName(typeof(TestService).Assembly.Location);
            string root = bin;
            while (!Directory.Exists(Path.Combine(root, "stubs")))
                root = Path.GetDirectoryName(root.TrimEnd('/', '\\'));
            string serverDll = Directory.GetFiles(Path.Combine(root, "stubs", "Server", "bin"), "Server.dll", SearchOption.AllDirectories).First();
            string data = Path.Combine(bin, "test-data.json");
            Server = Process.Start(new ProcessStartInfo("dotnet", $"\"{serverDll}\" --urls {Url} --data \"{data}\" --Logging:LogLevel:Default=Warning") { UseShellExecute = false });
            AppDomain.CurrentDomain.ProcessExit += (s, e) => { try { Server.Kill(); } catch { } };
            for (int i = 0; i < 300 && !Answers(Url + "status"); i++)
                Thread.Sleep(100);

            TerSettings.ProjectsApiUrl = Url;
            TerSettings.NotificationsApiUrl = Url + "notifications";
            TerSettings.VmpBaseUrl = "http://vmp.test/";
            // Post caches are files in the working folder.
            string work = Path.Combine(Path.GetTempPath(), "proadm-tests-" + port);
            Directory.CreateDirectory(work);
            Directory.SetCurrentDirectory(work);
        }

        private static bool Answers(string url)
        {
            try { using (var client = new WebClient()) client.DownloadString(url); return true; }
            catch (WebException) { return false; }
        }

        /// <summary>
        /// Signs in as the test user to tenant t1 and opens the tenant session.
        /// </summary>
        public static ProAdmWorkerClass SignIn()
        {
            ProAdmIntegration.InvalidateMeasurementProposalsCache();
            if (!ProAdmIntegration.IsLoggedIn() || ProAdmIntegration.GetWorker().SignalR == null)
            {
                ProAdmIntegration.Login(User, Tenant, out int code);
                Assert.Equal(200, code);
                ProAdmIntegration.SetTenantUniqueId(Tenant);
            }
            return ProAdmIntegration.GetWorker();
        }

        /// <summary>
        /// A service client of its own, signed in as the test user to tenant t1.
        /// </summary>
        public static ProjectsApi Api()
        {
            var api = new ProjectsApi(Url) { TenantUniqueId = Tenant };
            api.SetUnitTestLoginInfo(OpenIdConnect.AuthHelper.SignInService.SignIn(User, "prov-1").AccessToken, "prov-1", User);
            return api;
        }

        /// <summary>
        /// A write by another client of the service (such as its web pages), as the test user.
        /// </summary>
        public static void Post(string path, string json, string method = "POST")
        {
            using (var client = new WebClient())
            {
                client.Headers[HttpRequestHeader.ContentType] = "application/json";
                client.Headers[HttpRequestHeader.Authorization] = "Bearer " + OpenIdConnect.AuthHelper.SignInService.SignIn(User, "prov-1").AccessToken;
                client.UploadString(Url + path, method, json);
            }
        }

        public static bool WaitFor(Func<bool> condition, int seconds = 10)
        {
            for (int i = 0; i < seconds * 10 && !condition(); i++)
                Thread.Sleep(100);
            return condition();
        }
    }

    /// <summary>
    /// Acts on the next window of type T that opens (modal ones too), on its own thread.
    /// </summary>
    public static class Ui
    {
        public static Task<string> OnWindow<T>(Action<T> act) where T : Form => OnWindow(f => f is T, f => act((T)f));

        public static Task<string> OnWindow(Func<Form, bool> match, Action<Form> act)
        {
            return Task.Run(() =>
            {
                Form form = null;
                TestService.WaitFor(() => (form = Application.OpenForms.Cast<Form>().ToList().FirstOrDefault(f => match(f) && f.Visible)) != null, 20);
                if (form == null)
                    return null;
                string text = (string)form.Invoke(new Func<string>(() => { string t = form.Text + "\n" + string.Join("\n", form.Controls.Cast<Control>().Select(c => c.Text));
                    try { act(form); } catch { form.Close(); throw; }
                    return t;
                }));
                return text;
            });
        }

        public static void Click(Form form, string buttonName) => ((Button)form.Controls.Find(buttonName, true)[0]).PerformClick();
    }
}
