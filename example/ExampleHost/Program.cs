// An example host: does the host program's part (service addresses, help callback, language,
// sign-in, tenant and project) and then runs the module's jobs, as a desktop program would.
//   ExampleHost.exe <service url> [user tenant] [project id]
using System;
using System.Linq;
using System.Windows.Forms;
using TerProAdmModule;
using TerProAdmModule.Utils;

static class Program
{
    [STAThread]
    static int Main(string[] args)
    {
        string url = args[0];
        TerSettings.ProjectsApiUrl = url;
        TerSettings.NotificationsApiUrl = url + "notifications";
        TerSettings.VmpBaseUrl = url;

        ProAdmIntegration.SetCallbacks(helpKey => { Console.WriteLine("Help asked for: " + helpKey); return true; });
        ProAdmIntegration.SetCurrentAppLanguage("en");

        string user, tenant;
        // With at least three arguments, args[1] and args[2] are taken as user and tenant for
        // Login. With fewer, GetBearerToken is called with true as its first argument, and user
        // and tenant come back from it.
        if (args.Length >= 3)
        {
            user = args[1];
            tenant = args[2];
            ProAdmIntegration.Login(user, tenant, out int code);
            Console.WriteLine($"Login {user} to {tenant}: {code}");
        }
        else
        {
            ProAdmIntegration.GetBearerToken(true, out user, out tenant);
        }
        // Both sign-in paths meet here. The exit code is 1 when no one is signed in.
        if (!ProAdmIntegration.IsLoggedIn())
        {
            Console.WriteLine("Not signed in.");
            return 1;
        }
        // The tenant is set before any project call, since the listing and every later call below
        // come after it.
        ProAdmIntegration.SetTenantUniqueId(tenant);
        Console.WriteLine($"Signed in as {ProAdmIntegration.GetLoggedInUser(out _)} to {tenant}");

        var projects = ProAdmIntegration.GetProjects(out _);
        projects.ForEach(p => Console.WriteLine("Project: " + p));
        // Worked cases: "ExampleHost url p1" picks project p1 from args[1]. "ExampleHost url u t"
        // has three arguments, so neither branch matches and the first listed project is used.
        // "ExampleHost url u t p1" picks p1 from args[3].
        string projectId = args.Length >= 4 ? args[3] : args.Length == 2 ? args[1] : projects.First().Id;
        ProAdmIntegration.SetProject(projectId);

        var posts = ProAdmIntegration.GetAllPosts(projectId, true, out _);
        posts.ForEach(p => Console.WriteLine($"Post: {p.PostNumber} {p.Title} ({p.Unit})"));

        Console.WriteLine("Manage contract posts: " + (ProAdmIntegration.ShowManageContractPostsDialog(projectId, null) ? "OK" : "Cancel"));
        ProAdmIntegration.GetVisiblePosts(projectId, out _).ForEach(p => Console.WriteLine("Visible: " + p.PostNumber));
        ProAdmIntegration.SavePosts(projectId, out _);
        Console.WriteLine("Saved to " + ProAdmIntegration.GetPostDataFileName(projectId));

        // This uses the first post from the full list, shown above with GetAllPosts.
        ProAdmIntegration.ShowContractPostInfo(projectId, posts.First().Id);
        // The newest visible open form is taken. Application.Run keeps a message loop going until
        // that form closes, so the next line waits for the user.
        Form info = Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Visible);
        if (info != null)
            Application.Run(info);
        Console.WriteLine("Post info closed.");
        ProAdmIntegration.CloseProject();
        return 0;
    }
}
