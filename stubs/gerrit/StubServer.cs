// Stand-in for a Gerrit code-review server, for local runs and tests.
// The HTTP side: REST endpoints (plain and under /a/ with HTTP Basic auth against the accounts' HTTP
// passwords, JSON behind the )]}' line), git over HTTP, the commit-msg hook and a small /c/{n} page.
using System.Net;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;

namespace GerritStub;

public static partial class StubServer
{
    /// <summary>
    /// The version endpoint always reports this fixed string, while a real server reports the
    /// release it runs.
    /// </summary>
    public const string Version = "3.9.1";

    private static readonly JsonSerializerOptions JsonOutput = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    /// <summary>Seeds accounts and projects, then starts listening on 127.0.0.1.</summary>
    public static async Task<WebApplication> StartAsync(StubOptions options)
    {
        var store = new StubStore(options.DataDir);
        options.Accounts.ForEach(store.AddAccount);
        options.Projects.ForEach(store.EnsureProject);

        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        builder.WebHost.UseUrls($"http://127.0.0.1:{options.Port}");
        builder.WebHost.ConfigureKestrel(k => k.Limits.MaxRequestBodySize = null);
        var app = builder.Build();

        app.Use(async (context, next) =>
        {
            var git = GitPath().Match(context.Request.Path.Value ?? "");
            if (!git.Success)
            {
                await next();
                return;
            }

            var project = git.Groups["project"].Value;
            project = project.EndsWith(".git", StringComparison.Ordinal) ? project[..^4] : project;
            var suffix = git.Groups["suffix"].Value;
            var push = suffix == "/git-receive-pack" || context.Request.Query["service"] == "git-receive-pack";
            Account? user = null;
            if ((git.Groups["auth"].Success || push) && (user = Authenticate(context, store)) is null)
            {
                await Challenge(context);
                return;
            }

            if (!store.Projects().Contains(project))
            {
                await Text(context, 404, $"Project {project} not found");
                return;
            }

            await GitHttp.ServeAsync(context, store, project, suffix, user, BaseUrl(context));
        });

        app.MapGet("/config/server/version", context => Json(context, JsonValue.Create(Version)));
        app.MapGet("/tools/hooks/commit-msg", context => Text(context, 200, GitHttp.CommitMsgHook));
        app.MapGet("/c/{number:int}", (HttpContext context, int number) => Run(context, store, null, (c, _) => ChangePage(c, store, number)));

        Map(app, store, "GET", "/changes/", (context, user) =>
        {
            var query = context.Request.Query;
            var limit = int.TryParse(query["n"], out var n) && n > 0 ? n : 500;
            var skip = int.TryParse(query["S"], out var s) ? s : 0;
            var matches = ChangeQuery.Parse(query["q"].ToString() is { Length: > 0 } q ? q : "status:open", store, user);
            var found = store.Changes.Where(c => matches(c) && (!c.Private || c.Owner == user?.Id || c.Reviewers.ContainsKey(user?.Id ?? 0)))
                .OrderByDescending(c => c.Updated).ThenByDescending(c => c.Number).Skip(skip).ToList();
            var page = new JsonArray([.. found.Take(limit).Select(c => ChangeJson.Change(store, c, Options(context), user, BaseUrl(context)))]);
            if (found.Count > limit)
            {
                page[^1]!["_more_changes"] = true;
            }

            return Json(context, page);
        });
        MapChange(app, store, "GET", "", (context, change, user) => Json(context, ChangeJson.Change(store, change, Options(context), user, BaseUrl(context))));
        MapChange(app, store, "GET", "/topic", (context, change, _) => change.Topic is null ? Text(context, 204, "") : Json(context, JsonValue.Create(change.Topic)));
        MapChange(app, store, "PUT", "/topic", async (context, change, user) =>
        {
            var topic = (await JsonNode.ParseAsync(context.Request.Body))?["topic"]?.GetValue<string>();
            change.Topic = string.IsNullOrEmpty(topic) ? null : topic;
            change.AddMessage(user!.Id, topic is { Length: > 0 } ? $"Topic set to {topic}" : "Topic removed");
            await (change.Topic is null ? Text(context, 204, "") : Json(context, JsonValue.Create(change.Topic)));
        });
        MapChange(app, store, "DELETE", "/topic", (context, change, user) =>
        {
            change.Topic = null;
            change.AddMessage(user!.Id, "Topic removed");
            return Text(context, 204, "");
        });
        MapChange(app, store, "POST", "/reviewers", async (context, change, _) =>
        {
            var input = await JsonNode.ParseAsync(context.Request.Body);
            var reviewer = input?["reviewer"]?.GetValue<string>() ?? "";
            var state = input?["state"]?.GetValue<string>() ?? "REVIEWER";
            if (store.FindAccount(reviewer) is not { } account)
            {
                await Json(context, new JsonObject { ["input"] = reviewer, ["error"] = $"{reviewer} does not identify a registered user" });
                return;
            }

            change.Reviewers[account.Id] = state;
            change.Updated = DateTime.UtcNow;
            await Json(context, new JsonObject { ["input"] = reviewer, [state == "CC" ? "ccs" : "reviewers"] = new JsonArray(ChangeJson.Account(store, account.Id, true)) });
        });
        MapChange(app, store, "POST", "/revisions/{revision}/review", async (context, change, user) =>
        {
            var revision = context.Request.RouteValues["revision"]?.ToString();
            if (revision != "current" && revision != change.Current.Revision)
            {
                await Text(context, 409, "Cannot post a review on an outdated patch set");
                return;
            }

            var input = await JsonNode.ParseAsync(context.Request.Body);
            var applied = new JsonObject();
            var text = new StringBuilder($"Patch Set {change.Current.Number}:");
            foreach (var (label, value) in input?["labels"]?.AsObject() ?? [])
            {
                if (!store.Vote(change, user!.Id, label, value!.GetValue<int>()))
                {
                    await Text(context, 400, $"label \"{label}\" is not a configured label or the value is out of range");
                    return;
                }

                applied[label] = value.GetValue<int>();
                text.Append($" {label}{ChangeJson.Vote(value.GetValue<int>())}");
            }

            if (input?["message"]?.GetValue<string>() is { Length: > 0 } message)
            {
                text.Append("\n\n").Append(message);
            }

            change.AddMessage(user!.Id, text.ToString());
            await Json(context, new JsonObject { ["labels"] = applied });
        });
        MapChange(app, store, "POST", "/revisions/{revision}/rebase", (context, change, user) =>
            Json(context, ChangeJson.Change(store, store.Rebase(change, Revision(context), user!), new HashSet<string>(), user, BaseUrl(context))));
        MapChange(app, store, "POST", "/revisions/{revision}/cherrypick", async (context, change, user) =>
        {
            var destination = (await JsonNode.ParseAsync(context.Request.Body))?["destination"]?.GetValue<string>() ?? "";
            var picked = store.CherryPick(change, Revision(context), destination, user!);
            await Json(context, ChangeJson.Change(store, picked, new HashSet<string>(), user, BaseUrl(context)));
        });
        MapChange(app, store, "POST", "/submit", (context, change, user) =>
            Json(context, ChangeJson.Change(store, store.Submit(change, user!), new HashSet<string>(), user, BaseUrl(context))));
        MapLifecycle(app, store, "/wip", c => c.Wip ? "Change is already work in progress" : null, c => c.Wip = true, "Set Work In Progress");
        MapLifecycle(app, store, "/ready", c => c.Wip ? null : "Change is already ready for review", c => c.Wip = false, "Set Ready For Review");
        MapLifecycle(app, store, "/private", c => c.Private ? "Change is already private" : null, c => c.Private = true, "Set private");
        MapLifecycle(app, store, "/private.delete", c => c.Private ? null : "Change is not private", c => c.Private = false, "Unset private");
        MapChange(app, store, "DELETE", "/private", (context, change, user) =>
        {
            change.Private = false;
            change.AddMessage(user!.Id, "Unset private");
            return Text(context, 204, "");
        });
        MapLifecycle(app, store, "/abandon", c => c.Status == "NEW" ? null : $"change is {c.Status.ToLowerInvariant()}", c => c.Status = "ABANDONED", "Abandoned");
        MapLifecycle(app, store, "/restore", c => c.Status == "ABANDONED" ? null : $"change is {c.Status.ToLowerInvariant()}", c => c.Status = "NEW", "Restored");

        Map(app, store, "GET", "/accounts/", (context, _) =>
        {
            var text = context.Request.Query["q"].ToString();
            var limit = int.TryParse(context.Request.Query["n"], out var n) && n > 0 ? n : 10;
            // The q parameter is matched here as plain text against user name, full name and
            // email, while Gerrit reads it as an account query with operators such as name: and
            // email:.
            var found = store.Accounts.Where(a => text.Length > 0 && (a.Username + " " + a.Name + " " + a.Email).Contains(text, StringComparison.OrdinalIgnoreCase));
            return Json(context, new JsonArray([.. found.Take(limit).Select(a => ChangeJson.Account(store, a.Id, true))]));
        });
        Map(app, store, "GET", "/accounts/self", (context, user) => user is null
            ? Text(context, 403, "Authentication required")
            : Json(context, ChangeJson.Account(store, user.Id, true)));
        Map(app, store, "GET", "/projects/{project}/branches/", (context, _) =>
        {
            var project = Uri.UnescapeDataString(context.Request.RouteValues["project"]!.ToString()!);
            if (!store.Projects().Contains(project))
            {
                return Text(context, 404, $"Project {project} not found");
            }

            var limit = int.TryParse(context.Request.Query["n"], out var n) && n > 0 ? n : int.MaxValue;
            var skip = int.TryParse(context.Request.Query["S"], out var s) ? s : 0;
            // Only refs/heads/ are listed, while Gerrit's branch list also shows HEAD and
            // refs/meta/config to callers allowed to see them.
            var refs = StubStore.Git(store.RepositoryPath(project), null, "for-each-ref", "--format=%(refname) %(objectname)", "refs/heads/")
                .Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(l => l.Split(' ')).Skip(skip).Take(limit);
            return Json(context, new JsonArray([.. refs.Select(r => new JsonObject { ["ref"] = r[0], ["revision"] = r[1] })]));
        });

        await app.StartAsync();
        return app;
    }

    /// <summary>The address the stand-in listens on, ending in a slash (what <c>gerrit.baseUrl</c> takes).</summary>
    public static string BaseUrl(WebApplication app) =>
        app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First().TrimEnd('/') + "/";

    private static string BaseUrl(HttpContext context) => $"{context.Request.Scheme}://{context.Request.Host}/";

    /// <summary>Maps a REST endpoint twice: anonymous at its path and signed in under <c>/a/</c>. One request at a time uses the store.</summary>
    private static void Map(WebApplication app, StubStore store, string method, string pattern, Func<HttpContext, Account?, Task> handler)
    {
        app.MapMethods(pattern, [method], context => Run(context, store, null, handler));
        app.MapMethods("/a" + pattern, [method], context => Authenticate(context, store) is { } user
            ? Run(context, store, user, handler)
            : Challenge(context));
    }

    private static async Task Run(HttpContext context, StubStore store, Account? user, Func<HttpContext, Account?, Task> handler)
    {
        await store.Gate.WaitAsync();
        try
        {
            await handler(context, user);
            if (context.Request.Method != "GET")
            {
                store.SaveChanges();
            }
        }
        catch (QueryException ex)
        {
            await Text(context, 400, ex.Message);
        }
        catch (StubRefusal ex)
        {
            await Text(context, ex.Status, ex.Message);
        }
        finally
        {
            store.Gate.Release();
        }
    }

    private static void MapChange(WebApplication app, StubStore store, string method, string path, Func<HttpContext, Change, Account?, Task> handler) =>
        Map(app, store, method, "/changes/{id}" + path, (context, user) =>
            store.FindChange(context.Request.RouteValues["id"]!.ToString()!) is { } change
                ? (method == "GET" || user is not null ? handler(context, change, user) : Text(context, 403, "Authentication required"))
                : Text(context, 404, "Not found: " + context.Request.RouteValues["id"]));

    /// <summary>POST endpoints that flip one state: 409 with the refusal when <paramref name="refuse"/> gives one.</summary>
    private static void MapLifecycle(WebApplication app, StubStore store, string path, Func<Change, string?> refuse, Action<Change> apply, string message) =>
        MapChange(app, store, "POST", path, (context, change, user) =>
        {
            if (refuse(change) is { } reason)
            {
                return Text(context, 409, reason);
            }

            apply(change);
            change.AddMessage(user!.Id, message);
            return Json(context, ChangeJson.Change(store, change, new HashSet<string>(), user, BaseUrl(context)));
        });

    private static Account? Authenticate(HttpContext context, StubStore store)
    {
        var header = context.Request.Headers.Authorization.ToString();
        if (!header.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        var bytes = new byte[header.Length];
        if (!Convert.TryFromBase64String(header[6..].Trim(), bytes, out var length))
        {
            return null;
        }

        var pair = Encoding.UTF8.GetString(bytes, 0, length).Split(':', 2);
        return store.Accounts.FirstOrDefault(a => pair.Length == 2 && a.Username == pair[0] && a.HttpPassword.Length > 0 && a.HttpPassword == pair[1]);
    }

    private static Task Challenge(HttpContext context)
    {
        context.Response.Headers.WWWAuthenticate = "Basic realm=\"Gerrit Code Review\"";
        return Text(context, 401, "Unauthorized");
    }

    private static string Revision(HttpContext context) => context.Request.RouteValues["revision"]!.ToString()!;

    private static HashSet<string> Options(HttpContext context) =>
        [.. context.Request.Query["o"].Select(o => o!.ToUpperInvariant())];

    private static Task Json(HttpContext context, JsonNode node)
    {
        context.Response.ContentType = "application/json; charset=utf-8";
        return context.Response.WriteAsync(")]}'\n" + node.ToJsonString(JsonOutput));
    }

    private static Task Text(HttpContext context, int status, string text)
    {
        context.Response.StatusCode = status;
        context.Response.ContentType = "text/plain; charset=utf-8";
        return text.Length == 0 ? Task.CompletedTask : context.Response.WriteAsync(text + "\n");
    }

    private static Task ChangePage(HttpContext context, StubStore store, int number)
    {
        if (store.Changes.FirstOrDefault(c => c.Number == number) is not { } change)
        {
            return Text(context, 404, "Not found");
        }

        var owner = store.FindAccount(change.Owner);
        var votes = string.Join(", ", change.Votes.SelectMany(l => l.Value.Select(v => $"{l.Key} {ChangeJson.Vote(v.Value)} by {store.FindAccount(v.Key)?.Name}")));
        var html = $"""
            <!DOCTYPE html><html><head><meta charset="utf-8"><title>{change.Number}: {WebUtility.HtmlEncode(change.Subject)}</title></head>
            <body><p>Gerrit stand-in</p><h1>{change.Number}: {WebUtility.HtmlEncode(change.Subject)}</h1>
            <p>{change.Status} &middot; {WebUtility.HtmlEncode(change.Project)} &middot; {WebUtility.HtmlEncode(change.Branch)} &middot; owner {WebUtility.HtmlEncode(owner?.Name)} &middot; topic {WebUtility.HtmlEncode(change.Topic)}</p>
            <p>Patch set {change.Current.Number}: <code>{StubStore.PatchSetRef(change.Number, change.Current.Number)}</code> {change.Current.Revision}</p>
            <p>{WebUtility.HtmlEncode(votes)}</p><pre>{WebUtility.HtmlEncode(change.Current.Message)}</pre></body></html>
            """;
        context.Response.ContentType = "text/html; charset=utf-8";
        return context.Response.WriteAsync(html);
    }

    [GeneratedRegex(@"^/(?<auth>a/)?(?<project>.+?)(?<suffix>/info/refs|/git-upload-pack|/git-receive-pack|/HEAD|/objects/.+)$")]
    private static partial Regex GitPath();
}
