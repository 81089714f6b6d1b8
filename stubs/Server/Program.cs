// Stand-in for the projects REST service and the notifications hub that the module talks to. It is
// not the real service: a small ASP.NET Core app on an in-memory store, loaded at start from the JSON
// file given with --data, that keeps what clients write and serves it back. Tokens are those of the
// stand-in sign-in service (OpenIdConnect.AuthHelper.SignInService).
//   dotnet Server.dll --urls http://127.0.0.1:5000 --data example-data.json
using System.Collections.Concurrent;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.SignalR;
using OpenIdConnect.AuthHelper;
using Volue.Infrastructure.GeminiConnected.SignalR.Models.Identity;
using Volue.Infrastructure.GeminiConnected.SignalR.Models.Projects;

var builder = WebApplication.CreateBuilder(args);
builder.Services.AddSignalR();
var app = builder.Build();
var hub = app.Services.GetRequiredService<IHubContext<NotificationsHub>>();
var store = new Store(File.ReadAllText(builder.Configuration["data"]));

IResult Json(JsonNode node) => node == null ? Results.NotFound() : Results.Text(node.ToJsonString(), "application/json");
Task Notify(string group, object evt) => hub.Clients.Group(group).SendAsync(evt.GetType().Name, evt);

app.UseWebSockets();
app.MapHub<NotificationsHub>("/notifications");
// Drops every hub connection, as a restart of the real hub would; the clients reconnect.
app.MapPost("/notifications/abort", () => { NotificationsHub.AbortAll(); return Results.Ok(); });
app.MapGet("/status", () => Results.Ok());

app.MapGet("/tenants", (string userPrincipalName, string providerSpecificTenantId) =>
{
    lock (store)
    {
        JsonObject user = store.User(userPrincipalName);
        var tenants = store.Db.Arr("tenants").Objects().Where(t => user != null && user.Arr("tenants").Any(id => id.ToString() == t.S("tenantUniqueId"))
            && (string.IsNullOrEmpty(providerSpecificTenantId) || t.S("providerSpecificTenantId") == providerSpecificTenantId));
        return Json(new JsonArray(tenants.Select(t => t.DeepClone()).ToArray()));
    }
});
app.MapGet("/tenants/{tenantId}", (string tenantId) =>
{
    lock (store) return Json(store.Db.Arr("tenants").Objects().FirstOrDefault(t => t.S("tenantUniqueId") == tenantId));
});

// Files behind a temporary address need no token.
app.MapGet("/files/{fileId}/{name}", (string fileId, string name) =>
    store.Files.TryGetValue(fileId, out byte[] bytes) ? Results.File(bytes, "application/octet-stream", name) : Results.NotFound());

var api = app.MapGroup("/{tenantId}").AddEndpointFilter(async (context, next) =>
{
    var http = context.HttpContext;
    string header = http.Request.Headers.Authorization.ToString();
    if (!header.StartsWith("Bearer ") || !SignInService.TryReadToken(header.Substring(7), out string userName, out _))
        return Results.Unauthorized();
    lock (store)
    {
        JsonObject user = store.User(userName);
        if (user == null)
            return Results.Unauthorized();
        if (!user.Arr("tenants").Any(id => id.ToString() == http.Request.RouteValues["tenantId"]?.ToString()))
            return Results.NotFound();
        http.Items["user"] = user;
    }
    return await next(context);
});
JsonObject Me(HttpContext http) => (JsonObject)http.Items["user"];

// Projects
api.MapGet("/projects", (string tenantId) => { lock (store) return Json(store.ProjectList(tenantId, null)); });
api.MapGet("/projects/meta", (string tenantId) => { lock (store) return Json(store.ProjectList(tenantId, null)); });
api.MapGet("/user/projects/meta", (HttpContext http, string tenantId) => { lock (store) return Json(store.ProjectList(tenantId, Me(http))); });
api.MapPost("/projects", (HttpContext http, string tenantId, JsonObject body) =>
{
    lock (store)
    {
        var project = new JsonObject(Store.Options) { ["id"] = Guid.NewGuid().ToString(), ["tenantUniqueId"] = tenantId, ["name"] = body.S("name"),
            ["projectNumber"] = body.S("projectNumber"), ["dateCreated"] = DateTime.UtcNow, ["modules"] = new JsonObject(), ["contracts"] = new JsonArray() };
        store.Db.Arr("projects").Add(project);
        Me(http).Arr("projectRoles").Add(new JsonObject(Store.Options) { ["projectId"] = project.S("id"), ["roleName"] = "ProjectAdministrator" });
        return Json(Store.ProjectView(project));
    }
});
api.MapGet("/projects/{projectId}", (string tenantId, string projectId) => { lock (store) return Json(Store.ProjectView(store.Project(tenantId, projectId))); });
api.MapPut("/projects/{projectId}", (string tenantId, string projectId, JsonObject body) =>
{
    lock (store)
    {
        JsonObject project = store.Project(tenantId, projectId);
        if (project == null)
            return Results.NotFound();
        foreach (string key in new[] { "name", "projectNumber", "customerName" })
            project[key] = body.S(key);
        return Json(Store.ProjectView(project));
    }
});
api.MapGet("/projects/{projectId}/modules", (string tenantId, string projectId) =>
{
    lock (store) return Json(store.Project(tenantId, projectId) is JsonObject p ? new JsonObject { ["moduleStates"] = p["modules"]?.DeepClone() ?? new JsonObject() } : null);
});

// Contracts and posts
api.MapGet("/projects/{projectId}/contracts", (string tenantId, string projectId) => { lock (store) return Json(store.Contracts(tenantId, projectId, false)); });
api.MapGet("/projects/{projectId}/posts/meta", (string tenantId, string projectId) => { lock (store) return Json(store.Contracts(tenantId, projectId, true)); });
api.MapGet("/projects/{projectId}/contracts/{contractId}", (string tenantId, string projectId, string contractId) =>
{
    lock (store) return Json(store.Contract(tenantId, projectId, contractId) is JsonObject c ? Store.Without(c, "posts") : null);
});
api.MapGet("/projects/{projectId}/contracts/{contractId}/posts", (string tenantId, string projectId, string contractId) =>
{
    lock (store) return Json(store.Contract(tenantId, projectId, contractId)?.Arr("posts").DeepClone());
});
api.MapPost("/projects/{projectId}/contracts/{contractId}/posts", async (string tenantId, string projectId, string contractId, JsonObject body) =>
{
    lock (store)
    {
        JsonObject contract = store.Contract(tenantId, projectId, contractId);
        if (contract == null)
            return Results.NotFound();
        body["id"] = Guid.NewGuid().ToString();
        contract.Arr("posts").Add(body);
    }
    await Notify(NotificationsHub.Group("posts", tenantId, projectId), new PostsAddedEvent());
    return Json(body);
});

// Measurements
api.MapGet("/projects/{projectId}/measurements", (HttpContext http, string tenantId, string projectId) =>
{
    var statuses = http.Request.Query["measurementStatus"].ToArray();
    lock (store) return Json(store.Project(tenantId, projectId) is JsonObject p
        ? new JsonArray(p.Arr("measurements").Objects().Where(m => statuses.Length == 0 || statuses.Contains(m.S("status"))).Select(m => m.DeepClone()).ToArray()) : null);
});
api.MapGet("/projects/{projectId}/posts/{postId}/measurements", (string tenantId, string projectId, string postId, string approvalStatus) =>
{
    lock (store) return Json(store.Project(tenantId, projectId) is JsonObject p
        ? new JsonArray(p.Arr("measurements").Objects().Where(m => m.S("postId") == postId && (string.IsNullOrEmpty(approvalStatus) || m.S("status") == approvalStatus)).Select(m => m.DeepClone()).ToArray()) : null);
});
api.MapPost("/projects/{projectId}/contracts/{contractId}/posts/{postId}/measurements", (HttpContext http, string tenantId, string projectId, string contractId, string postId, JsonObject body) =>
{
    lock (store)
    {
        if (store.Post(tenantId, projectId, contractId, postId) == null)
            return Results.NotFound();
        body["id"] = Guid.NewGuid().ToString();
        body["postId"] = postId;
        body["contractId"] = contractId;
        body["status"] = "Proposed";
        body["creator"] = Me(http).S("userPrincipalName");
        body["dateCreated"] = DateTime.UtcNow;
        body["dateModified"] = DateTime.UtcNow;
        body["comments"] = new JsonArray();
        body["attachments"] = new JsonArray();
        store.Project(tenantId, projectId).Arr("measurements").Add(body);
        return Json(body);
    }
});
api.MapGet("/projects/{projectId}/contracts/{contractId}/posts/{postId}/measurements/{measurementId}", (string tenantId, string projectId, string contractId, string postId, string measurementId) =>
{
    lock (store) return Json(store.Measurement(tenantId, projectId, postId, measurementId)?.DeepClone());
});
api.MapDelete("/projects/{projectId}/contracts/{contractId}/posts/{postId}/measurements/{measurementId}", (string tenantId, string projectId, string contractId, string postId, string measurementId) =>
{
    lock (store)
    {
        JsonObject m = store.Measurement(tenantId, projectId, postId, measurementId);
        return m == null ? Results.NotFound() : Results.Ok(store.Project(tenantId, projectId).Arr("measurements").Remove(m));
    }
});
api.MapPost("/projects/{projectId}/posts/{postId}/measurements/{id}/comments", (HttpContext http, string tenantId, string projectId, string postId, string id, JsonObject body) =>
{
    lock (store)
    {
        JsonObject m = store.Measurement(tenantId, projectId, postId, id);
        if (m == null)
            return Results.NotFound();
        m.Arr("comments").Add(new JsonObject(Store.Options) { ["text"] = body.S("comment"), ["author"] = Me(http).S("userPrincipalName"), ["dateCreated"] = DateTime.UtcNow });
        return Results.Ok();
    }
});
api.MapPost("/projects/{projectId}/posts/{postId}/measurements/{id}/approval", (string tenantId, string projectId, string postId, string id, JsonObject body) =>
{
    lock (store)
    {
        JsonObject m = store.Measurement(tenantId, projectId, postId, id);
        if (m == null)
            return Results.NotFound();
        m["status"] = body.S("approvalStatus");
        return Results.Ok();
    }
});
api.MapPost("/projects/{projectId}/contracts/{contractId}/posts/{postId}/measurements/{id}/attachments", (HttpContext http, string tenantId, string projectId, string contractId, string postId, string id, JsonObject body) =>
{
    lock (store)
    {
        JsonObject m = store.Measurement(tenantId, projectId, postId, id);
        if (m == null)
            return Results.NotFound();
        body["id"] = Guid.NewGuid().ToString();
        body["ownerUniqueId"] = Me(http).S("userUniqueId");
        m.Arr("attachments").Add(body);
        return Results.Ok();
    }
});
api.MapGet("/projects/{projectId}/measurementItems/{clientProvidedId}/{connectedFileId}/anyMeasurementsExist", (string tenantId, string projectId, string clientProvidedId, string connectedFileId) =>
{
    lock (store) return Json(store.Project(tenantId, projectId) is JsonObject p
        ? new JsonObject { ["exists"] = p.Arr("measurements").Objects().Any(m => Store.ForItem(m, clientProvidedId, connectedFileId)) } : null);
});
api.MapDelete("/projects/{projectId}/measurementItems/{clientProvidedId}/{connectedFileId}/deleteAllMeasurements", (string tenantId, string projectId, string clientProvidedId, string connectedFileId) =>
{
    lock (store)
    {
        JsonObject p = store.Project(tenantId, projectId);
        if (p == null)
            return Results.NotFound();
        p.Arr("measurements").RemoveAll(m => Store.ForItem((JsonObject)m, clientProvidedId, connectedFileId));
        return Results.Ok();
    }
});
api.MapGet("/projects/{projectId}/measurementssummaries", (string tenantId, string projectId, string approvalStatus, string newCommentsDate) =>
{
    DateTime since = DateTime.MinValue;
    if (newCommentsDate != null && !DateTime.TryParse(newCommentsDate, null, System.Globalization.DateTimeStyles.RoundtripKind, out since))
        return Results.BadRequest("newCommentsDate is not a date: " + newCommentsDate);
    lock (store)
    {
        JsonObject p = store.Project(tenantId, projectId);
        if (p == null)
            return Results.NotFound();
        var summaries = p.Arr("measurements").Objects().Where(m => m.S("status") == approvalStatus).GroupBy(m => m.S("postId")).Select(g =>
        {
            JsonObject post = store.Post(tenantId, projectId, g.First().S("contractId"), g.Key) ?? new JsonObject();
            var comments = g.SelectMany(m => m.Arr("comments").Objects()).ToList();
            return (JsonNode)new JsonObject
            {
                ["id"] = g.Key, ["postNumber"] = post.S("postNumber"), ["title"] = post.S("title"), ["unit"] = post.S("unit"),
                ["contractQuantity"] = post["contractQuantity"]?.DeepClone() ?? JsonValue.Create(0), ["proposalCount"] = g.Count(),
                ["quantity"] = g.Sum(m => Store.D(m, "quantity")), ["accumulatedQuantity"] = g.Sum(m => Store.D(m, "quantity")),
                ["attachmentCount"] = g.Sum(m => m.Arr("attachments").Count), ["commentCount"] = comments.Count,
                ["newCommentsCount"] = comments.Count(c => c["dateCreated"].GetValue<DateTime>() > since.ToUniversalTime()),
            };
        });
        return Json(new JsonArray(summaries.ToArray()));
    }
});
api.MapGet("/projects/{projectId}/measurementItems", (string tenantId, string projectId) =>
{
    lock (store)
    {
        JsonObject p = store.Project(tenantId, projectId);
        if (p == null)
            return Results.NotFound();
        var totals = p.Arr("measurements").Objects().Where(m => m["item"] is JsonObject)
            .GroupBy(m => (m.S("contractId"), m.S("postId"), m["item"].S("clientProvidedId"), m["item"].S("connectedFileId")))
            .Select(g => (JsonNode)new JsonObject
            {
                ["contractId"] = g.Key.Item1, ["postId"] = g.Key.Item2, ["clientProvidedId"] = g.Key.Item3, ["connectedFileId"] = g.Key.Item4,
                ["accumulatedQuantity"] = g.Sum(m => Store.D(m, "quantity")), ["id"] = g.Key.Item4,
            });
        return Json(new JsonObject { ["measurementItems"] = new JsonArray(totals.ToArray()) });
    }
});

// Users, roles and permissions
api.MapGet("/user/details", (HttpContext http) =>
{
    lock (store)
    {
        JsonObject me = Me(http);
        return Json(new JsonObject { ["id"] = me.S("userUniqueId"), ["userUniqueId"] = me.S("userUniqueId"), ["name"] = me.S("name"),
            ["email"] = me.S("userPrincipalName"), ["userPrincipalName"] = me.S("userPrincipalName"), ["language"] = me.S("language") });
    }
});
api.MapGet("/user/roles", (HttpContext http, string projectid) =>
{
    lock (store) return Json(new JsonArray(store.Roles(Me(http), projectid).Select(r => (JsonNode)r).ToArray()));
});
api.MapGet("/user/permissions", (HttpContext http, string searchMode, string projectid) =>
{
    lock (store)
    {
        var roles = store.Roles(Me(http), searchMode == "AllRolesInTenant" ? null : projectid);
        return Json(new JsonArray(store.Permissions(roles).Select(r => (JsonNode)r).ToArray()));
    }
});
api.MapGet("/projects/{projectId}/users/members", (string tenantId, string projectId) =>
{
    lock (store)
    {
        var members = store.Db.Arr("users").Objects().Where(u => store.Roles(u, projectId).Any()).Select(u => (JsonNode)new JsonObject
        {
            ["tenantUniqueId"] = tenantId, ["userUniqueId"] = u.S("userUniqueId"), ["userDisplayName"] = u.S("name"), ["userPrincipalName"] = u.S("userPrincipalName"),
            ["projectRoles"] = new JsonArray(store.Roles(u, projectId).Select(r => (JsonNode)new JsonObject { ["roleName"] = r, ["projectId"] = projectId }).ToArray()),
        });
        return Json(new JsonArray(members.ToArray()));
    }
});
api.MapPost("/projects/{projectId}/users/{userUniqueId}/roles", async (string tenantId, string projectId, string userUniqueId, string[] roles) =>
{
    var evt = new RolesAddedEvent();
    string principalName;
    lock (store)
    {
        JsonObject user = store.Db.Arr("users").Objects().FirstOrDefault(u => u.S("userUniqueId") == userUniqueId);
        if (user == null || store.Project(tenantId, projectId) == null)
            return Results.NotFound();
        principalName = user.S("userPrincipalName");
        var before = store.Permissions(store.Roles(user, projectId));
        foreach (string role in roles.Except(store.Roles(user, projectId)))
        {
            user.Arr("projectRoles").Add(new JsonObject(Store.Options) { ["projectId"] = projectId, ["roleName"] = role });
            evt.ProjectRolesAdded.Add(new RoleProjectPair { ProjectId = projectId, RoleName = role });
        }
        foreach (string permission in store.Permissions(store.Roles(user, projectId)).Except(before))
            evt.ProjectPermissionsAdded.Add(new PermissionProjectPair { ProjectId = projectId, PermissionName = permission });
    }
    await Notify(NotificationsHub.Group("roles", tenantId, principalName), evt);
    return Json(new JsonObject { ["newPermissions"] = new JsonArray(evt.ProjectPermissionsAdded.Select(p => (JsonNode)p.PermissionName).ToArray()) });
});

// Documents
api.MapPost("/documents/projects/{projectId}", async (HttpContext http, string tenantId, string projectId) =>
{
    var content = new MemoryStream();
    await http.Request.Body.CopyToAsync(content);
    var disposition = System.Text.RegularExpressions.Regex.Match(http.Request.Headers.ContentDisposition.ToString(), "filename=\"?([^\";]+)");
    string name = disposition.Success ? disposition.Groups[1].Value : null;
    string fileId = Guid.NewGuid().ToString("N");
    store.Files[fileId] = content.ToArray();
    return Json(new JsonObject { ["uri"] = $"documentid:/{fileId}/{Uri.EscapeDataString(name ?? fileId)}" });
});
api.MapGet("/documents/{fileId}/temporaryUrl", (HttpContext http, string fileId, string fileName) =>
    store.Files.ContainsKey(fileId)
        ? Json(new JsonObject { ["uri"] = $"{http.Request.Scheme}://{http.Request.Host}/files/{fileId}/{Uri.EscapeDataString(fileName ?? fileId)}" })
        : Results.NotFound());

// Metrix: every write tells the project's Metrix subscribers.
async Task<IResult> MetrixWrite(string tenantId, string projectId, Func<JsonObject, IResult> write)
{
    IResult result;
    lock (store)
    {
        JsonObject p = store.Project(tenantId, projectId);
        result = p == null ? Results.NotFound() : write(p);
    }
    await Notify(NotificationsHub.Group("metrix", tenantId, projectId), new MetrixFileUpdatedEvent());
    return result;
}
api.MapPut("/projects/{projectId}/files/{connectedFileId}", (string tenantId, string projectId, string connectedFileId, JsonObject body) =>
    MetrixWrite(tenantId, projectId, p =>
    {
        p.Arr("metrixFiles").RemoveAll(f => f.S("connectedFileId") == connectedFileId);
        body["connectedFileId"] = connectedFileId;
        body["id"] = connectedFileId;
        p.Arr("metrixFiles").Add(body);
        return Results.Ok();
    }));
api.MapPut("/projects/{projectId}/filesCorrelations", (string tenantId, string projectId, JsonObject body) =>
    MetrixWrite(tenantId, projectId, p =>
    {
        p.Arr("filesCorrelations").Add(new JsonObject(Store.Options)
            { ["estimatedFileConnectedId"] = body.S("estimatedConnectedFileId"), ["actualFileConnectedId"] = body.S("actualConnectedFileId") });
        return Results.Ok();
    }));
api.MapDelete("/projects/{projectId}/filesCorrelations/{connectedFileId}", (string tenantId, string projectId, string connectedFileId) =>
    MetrixWrite(tenantId, projectId, p =>
    {
        p.Arr("filesCorrelations").RemoveAll(c => c.S("estimatedFileConnectedId") == connectedFileId || c.S("actualFileConnectedId") == connectedFileId);
        return Results.Ok();
    }));
api.MapGet("/projects/{projectId}/massReports/files/meta", (string tenantId, string projectId, string partition) =>
{
    lock (store) return Json(store.Project(tenantId, projectId) is JsonObject p
        ? new JsonObject { ["partition"] = partition, ["files"] = p.Arr("metrixFiles").DeepClone(), ["filesCorrelations"] = p.Arr("filesCorrelations").DeepClone() } : null);
});
foreach (string kind in new[] { "estimated", "actual" })
{
    string list = kind + "Measurements";
    api.MapPut($"/projects/{{projectId}}/contracts/{{contractId}}/posts/{{postId}}/measurements/{kind}", (string tenantId, string projectId, string contractId, string postId, JsonObject body) =>
        MetrixWrite(tenantId, projectId, p =>
        {
            body["id"] = Guid.NewGuid().ToString();
            body["postId"] = postId;
            body["contractId"] = contractId;
            body["dateCreated"] = DateTime.UtcNow;
            p.Arr(list).Add(body);
            if (kind == "actual")
                p.Arr("actualHistory").Add(new JsonObject(Store.Options) { ["id"] = body.S("id"), ["postId"] = postId,
                    ["connectedFileId"] = body["item"]?.S("connectedFileId"), ["quantity"] = body["quantity"]?.DeepClone(), ["dateCreated"] = DateTime.UtcNow });
            return Json(body);
        }));
    api.MapGet($"/projects/{{projectId}}/measurements/{kind}", (string tenantId, string projectId) =>
    {
        lock (store) return Json(store.Project(tenantId, projectId)?.Arr(list).DeepClone());
    });
    api.MapDelete($"/projects/{{projectId}}/files/{{connectedFileId}}/measurements/{kind}", (string tenantId, string projectId, string connectedFileId) =>
        MetrixWrite(tenantId, projectId, p =>
        {
            p.Arr(list).RemoveAll(m => m["item"]?.S("connectedFileId") == connectedFileId);
            return Results.Ok();
        }));
    api.MapPut($"/projects/{{projectId}}/contracts/{{contractId}}/posts/{{postId}}/measurements/{kind}/{{measurementId}}/model",
        (string tenantId, string projectId, string measurementId, JsonObject body) => MetrixWrite(tenantId, projectId, p => store.PutModel(p, kind + ":" + measurementId, body)));
    api.MapGet($"/projects/{{projectId}}/contracts/{{contractId}}/posts/{{postId}}/measurements/{kind}/{{measurementId}}/model/revision",
        (string tenantId, string projectId, string measurementId) => { lock (store) return Json(store.ModelRevision(tenantId, projectId, kind + ":" + measurementId)); });
}
api.MapGet("/projects/{projectId}/contracts/{contractId}/posts/{postId}/files/{connectedFileId}/measurements/actual/history", (string tenantId, string projectId, string postId, string connectedFileId) =>
{
    lock (store) return Json(store.Project(tenantId, projectId) is JsonObject p ? new JsonObject { ["historicalActualMeasurements"] = new JsonArray(p.Arr("actualHistory").Objects()
        .Where(h => h.S("postId") == postId && h.S("connectedFileId") == connectedFileId).Select(h => h.DeepClone()).ToArray()) } : null);
});
api.MapDelete("/projects/{projectId}/contracts/{contractId}/posts/{postId}/measurements/actual/history/{historicalActualMeasurementId}", (string tenantId, string projectId, string historicalActualMeasurementId) =>
    MetrixWrite(tenantId, projectId, p => p.Arr("actualHistory").RemoveAll(h => h.S("id") == historicalActualMeasurementId) > 0 ? Results.Ok() : Results.NotFound()));
api.MapPut("/projects/{projectId}/files/{connectedFileId}/model", (string tenantId, string projectId, string connectedFileId, JsonObject body) =>
    MetrixWrite(tenantId, projectId, p => store.PutModel(p, "file:" + connectedFileId, body)));
api.MapDelete("/projects/{projectId}/files/{connectedFileId}/model", (string tenantId, string projectId, string connectedFileId) =>
    MetrixWrite(tenantId, projectId, p => p.Arr("models").RemoveAll(m => m.S("key") == "file:" + connectedFileId) > 0 ? Results.Ok() : Results.NotFound()));
api.MapGet("/projects/{projectId}/files/{connectedFileId}/model/revision", (string tenantId, string projectId, string connectedFileId) =>
{
    lock (store) return Json(store.ModelRevision(tenantId, projectId, "file:" + connectedFileId));
});

app.Run();

/// <summary>
/// The in-memory data: tenants, users with their tenants and project roles, the permissions of each
/// role, and projects with modules, contracts, posts, measurements and Metrix data.
/// </summary>
class Store
{
    public static readonly JsonNodeOptions Options = new JsonNodeOptions { PropertyNameCaseInsensitive = true };
    public readonly JsonObject Db;
    public readonly ConcurrentDictionary<string, byte[]> Files = new ConcurrentDictionary<string, byte[]>();

    public Store(string json) => Db = JsonNode.Parse(json, Options).AsObject();

    public JsonObject User(string principalName) =>
        Db.Arr("users").Objects().FirstOrDefault(u => string.Equals(u.S("userPrincipalName"), principalName, StringComparison.OrdinalIgnoreCase));

    public JsonObject Project(string tenantId, string projectId) =>
        Db.Arr("projects").Objects().FirstOrDefault(p => p.S("tenantUniqueId") == tenantId && p.S("id") == projectId);

    public JsonObject Contract(string tenantId, string projectId, string contractId) =>
        Project(tenantId, projectId)?.Arr("contracts").Objects().FirstOrDefault(c => c.S("id") == contractId);

    public JsonObject Post(string tenantId, string projectId, string contractId, string postId) =>
        Contract(tenantId, projectId, contractId)?.Arr("posts").Objects().FirstOrDefault(p => p.S("id") == postId);

    public JsonObject Measurement(string tenantId, string projectId, string postId, string id) =>
        Project(tenantId, projectId)?.Arr("measurements").Objects().FirstOrDefault(m => m.S("id") == id && m.S("postId") == postId);

    /// <summary>Projects of the tenant; with a user, only those where the user has a role.</summary>
    public JsonArray ProjectList(string tenantId, JsonObject user) => new JsonArray(Db.Arr("projects").Objects()
        .Where(p => p.S("tenantUniqueId") == tenantId && (user == null || Roles(user, p.S("id")).Any())).Select(ProjectView).ToArray());

    public static JsonNode ProjectView(JsonObject project) => project == null ? null : Without(project, "contracts", "measurements", "modules",
        "metrixFiles", "filesCorrelations", "estimatedMeasurements", "actualMeasurements", "actualHistory", "models");

    public JsonObject Contracts(string tenantId, string projectId, bool withPosts) => Project(tenantId, projectId) is JsonObject p
        ? new JsonObject { ["contracts"] = new JsonArray(p.Arr("contracts").Objects().Select(c => withPosts ? c.DeepClone() : Without(c, "posts")).ToArray()) } : null;

    public static JsonNode Without(JsonObject o, params string[] keys)
    {
        var copy = o.DeepClone().AsObject();
        foreach (string key in keys)
            copy.Remove(key);
        return copy;
    }

    /// <summary>The user's roles in a project, or in every project when projectId is null.</summary>
    public List<string> Roles(JsonObject user, string projectId) => user.Arr("projectRoles").Objects()
        .Where(r => projectId == null || r.S("projectId") == projectId).Select(r => r.S("roleName")).Distinct().ToList();

    public List<string> Permissions(IEnumerable<string> roles) => roles
        .SelectMany(r => (Db["roles"]?[r] as JsonArray)?.Select(p => p.ToString()) ?? Enumerable.Empty<string>()).Distinct().ToList();

    public static bool ForItem(JsonObject m, string clientProvidedId, string connectedFileId) =>
        m["item"] is JsonObject item && item.S("clientProvidedId") == clientProvidedId && item.S("connectedFileId") == connectedFileId;

    public static double D(JsonObject o, string key) => o[key] is JsonValue v ? v.GetValue<double>() : 0;

    public IResult PutModel(JsonObject project, string key, JsonObject body)
    {
        project.Arr("models").RemoveAll(m => m.S("key") == key);
        body["key"] = key;
        project.Arr("models").Add(body);
        return Results.Ok();
    }

    public JsonNode ModelRevision(string tenantId, string projectId, string key) =>
        Project(tenantId, projectId)?.Arr("models").Objects().FirstOrDefault(m => m.S("key") == key) is JsonObject model
            ? new JsonObject { ["id"] = key, ["revision"] = model["revision"]?.DeepClone(), ["eTag"] = model.S("eTag") } : null;
}

static class JsonExtensions
{
    public static string S(this JsonNode o, string key) => o?[key]?.ToString();

    public static JsonArray Arr(this JsonObject o, string key)
    {
        if (o[key] is not JsonArray array)
            o[key] = array = new JsonArray();
        return array;
    }

    public static IEnumerable<JsonObject> Objects(this JsonArray a) => a.OfType<JsonObject>().ToList();

    public static int RemoveAll(this JsonArray a, Func<JsonObject, bool> match)
    {
        var gone = a.Objects().Where(match).ToList();
        foreach (var o in gone)
            a.Remove(o);
        return gone.Count;
    }
}

/// <summary>
/// The notifications hub: each subscribe call joins a group, each unsubscribe leaves it. The user
/// comes from the stand-in sign-in token that the client sends.
/// </summary>
class NotificationsHub : Hub
{
    private static readonly ConcurrentDictionary<string, HubCallerContext> Connections = new ConcurrentDictionary<string, HubCallerContext>();

    public static string Group(params string[] parts) => string.Join(":", parts);

    public static void AbortAll()
    {
        foreach (var context in Connections.Values)
            context.Abort();
    }

    public override Task OnConnectedAsync()
    {
        var request = Context.GetHttpContext()?.Request;
        string token = request?.Headers.Authorization.ToString() is string header && header.StartsWith("Bearer ") ? header.Substring(7) : request?.Query["access_token"];
        if (!SignInService.TryReadToken(token, out string userName, out _))
        {
            Context.Abort();
            return Task.CompletedTask;
        }
        Context.Items["user"] = userName;
        Connections[Context.ConnectionId] = Context;
        return base.OnConnectedAsync();
    }

    public override Task OnDisconnectedAsync(Exception exception)
    {
        Connections.TryRemove(Context.ConnectionId, out _);
        return base.OnDisconnectedAsync(exception);
    }

    private Task Join(params string[] parts) => Groups.AddToGroupAsync(Context.ConnectionId, Group(parts));
    private Task Leave(params string[] parts) => Groups.RemoveFromGroupAsync(Context.ConnectionId, Group(parts));

    public Task SubscribeToRoles(string tenantUniqueId) => Join("roles", tenantUniqueId, (string)Context.Items["user"]);
    public Task UnsubscribeFromRoles(string tenantUniqueId) => Leave("roles", tenantUniqueId, (string)Context.Items["user"]);
    public Task SubscribeToMetrix(string tenantUniqueId, string projectId) => Join("metrix", tenantUniqueId, projectId);
    public Task UnsubscribeFromMetrix(string tenantUniqueId, string projectId) => Leave("metrix", tenantUniqueId, projectId);
    public Task SubscribeToContracts(string tenantUniqueId, string projectId) => Join("contracts", tenantUniqueId, projectId);
    public Task UnsubscribeFromContracts(string tenantUniqueId, string projectId) => Leave("contracts", tenantUniqueId, projectId);
    public Task SubscribeToPosts(string tenantUniqueId, string projectId) => Join("posts", tenantUniqueId, projectId);
    public Task UnsubscribeFromPosts(string tenantUniqueId, string projectId) => Leave("posts", tenantUniqueId, projectId);
    public Task SubscribeToTag(string tenantUniqueId, string projectId, string tagId) => Join("tag", tenantUniqueId, projectId, tagId);
    public Task UnsubscribeFromTag(string tenantUniqueId, string projectId, string tagId) => Leave("tag", tenantUniqueId, projectId, tagId);
    public Task SubscribeToGlobalTag(string tenantUniqueId, string tagId) => Join("tag", tenantUniqueId, tagId);
    public Task UnsubscribeFromGlobalTag(string tenantUniqueId, string tagId) => Leave("tag", tenantUniqueId, tagId);
    public Task SubscribeToJob(string tenantUniqueId, string projectId, string jobId) => Join("job", tenantUniqueId, projectId, jobId);
    public Task SubscribeToGlobalJob(string tenantUniqueId, string jobId) => Join("job", tenantUniqueId, jobId);
    public Task SubscribeToWorkFlow(string tenantUniqueId, string projectId, string workFlowId) => Join("workflow", tenantUniqueId, projectId, workFlowId);
}
