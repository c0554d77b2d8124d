// Stand-in for Bitbucket Data Center (/rest/api/latest/) and Cloud (/2.0/) (part of stubs/VcsServer), not part of the product: the calls the
// service makes, answered from the repository store.
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Vcs;

/// <summary>
/// Every owner is a Data Center project (its key is the owner's name in capitals) and a Cloud
/// workspace (its slug is the owner's name); a repository's slug is its name. Data Center's
/// repositories are public: they are cloned without a user, as the service clones them.
/// </summary>
public static class BitbucketRoutes
{
    public static IEndpointRouteBuilder MapBitbucketRoutes(this IEndpointRouteBuilder app)
    {
        var dataCenter = app.MapGroup("/rest/api/latest").RequireVcsUser();
        dataCenter.MapGet("/projects", (HttpRequest request, RepositoryStore store) =>
            DataCenterPage(request, store.Owners().Select(owner => Project(owner)).ToList()));
        dataCenter.MapGet("/repos", (HttpRequest request, RepositoryStore store) =>
            DataCenterPage(request, store.Repositories().Select(DataCenterRepository).ToList()));

        var repository = dataCenter.MapGroup("/projects/{key}/repos/{slug}");
        repository.MapGet("", (string key, string slug, RepositoryStore store) =>
            store.Find(key, slug) is { } found ? Results.Json(DataCenterRepository(found)) : NotFound());
        repository.MapGet("/default-branch", async (string key, string slug, RepositoryStore store) =>
            store.Find(key, slug) is { } found && await store.DefaultBranch(found) is { } branch
                ? Results.Json(new { id = "refs/heads/" + branch, displayId = branch })
                : NotFound());
        repository.MapGet("/branches", async (string key, string slug, string? filterText, HttpRequest request, RepositoryStore store) =>
            store.Find(key, slug) is { } found
                ? DataCenterPage(request, (await store.Branches(found))
                    .Where(b => b.Name.Contains(filterText ?? "", StringComparison.OrdinalIgnoreCase))
                    .Select(b => new { id = "refs/heads/" + b.Name, displayId = b.Name, latestCommit = b.Commit }).ToList())
                : NotFound());
        // This stub serves a zip for any format other than tgz or tar.gz, including "tar", while
        // Data Center also serves an uncompressed tar.
        repository.MapGet("/archive", async (string key, string slug, string? at, string? format, RepositoryStore store) =>
            store.Find(key, slug) is { } found && await store.Archive(found, at ?? "HEAD", format is "tgz" or "tar.gz" ? "tar.gz" : "zip", "") is { } archive
                ? Results.File(archive, format is "tgz" or "tar.gz" ? "application/gzip" : "application/zip")
                : NotFound());
        repository.MapGet("/raw/{**path}", async (string key, string slug, string path, string? at, RepositoryStore store) =>
            store.Find(key, slug) is { } found && await store.File(found, at ?? "HEAD", path) is { } content
                ? Results.File(content, "application/octet-stream")
                : NotFound());
        repository.MapGet("/commits", async (string key, string slug, string? path, string? until, HttpRequest request, RepositoryStore store) =>
            store.Find(key, slug) is { } found
                ? DataCenterPage(request, (await Log(found, until ?? "HEAD", path)).Select(id => new { id }).ToList())
                : NotFound());
        // Writes the form's content to the file; sourceCommitId must be the file's last commit.
        repository.MapPut("/browse/{**path}", async (string key, string slug, string path, HttpContext context, RepositoryStore store) =>
        {
            var form = await context.Request.ReadFormAsync();
            // Data Center also creates a new file when sourceCommitId is left out, but here a path
            // with no last commit on the branch gives 404, so only files that already exist can be
            // changed.
            if (store.Find(key, slug) is not { } found || await store.LastCommit(found, "refs/heads/" + form["branch"], path) is not { } last)
            {
                return NotFound();
            }

            if (last.Sha != form["sourceCommitId"])
            {
                return Results.Conflict(new { errors = new[] { new { message = "The file has been changed since the source commit." } } });
            }

            var user = context.VcsUser();
            var commit = await store.Commit(found, form["branch"]!, form["message"]!, user.Login, user.Email ?? "",
                new Dictionary<string, byte[]?> { [path] = Encoding.UTF8.GetBytes(form["content"].ToString()) });
            return Results.Json(new { id = commit });
        });
        repository.MapGet("/pull-requests", (string key, string slug, HttpRequest request, RepositoryStore store) =>
            store.Find(key, slug) is { } found
                ? DataCenterPage(request, store.PullRequests(found).Select(DataCenterPullRequest).ToList())
                : NotFound());
        repository.MapPost("/pull-requests", async (string key, string slug, JsonObject body, HttpContext context, RepositoryStore store) =>
        {
            string Branch(string side) => ((string?)body[side]?["id"] ?? "").Replace("refs/heads/", "");
            return store.Find(key, slug) is { } found
                ? await OpenPullRequest(store, found, (string?)body["title"], Branch("fromRef"), Branch("toRef"), context.VcsUser(), DataCenterPullRequest)
                : NotFound();
        });

        // Clones and pushes of Data Center (/scm/{key}/{slug}.git) and of the Cloud site
        // ({workspace}/{slug}.git), through the VcsServer's git endpoint.
        app.Map("/scm/{key}/{slug}.git/{**path}", (string key, string slug, string? path, HttpContext context, RepositoryStore store, VcsUsers users) =>
        {
            context.Items[GitHttpBackend.PublicRead] = true;
            return GitHttpBackend.Serve(context, $"{Owner(store, key)}/{slug}.git/{path}", store, users);
        });
        app.Map("/{workspace}/{slug}.git/{**path}", (string workspace, string slug, string? path, HttpContext context, RepositoryStore store, VcsUsers users) =>
            GitHttpBackend.Serve(context, $"{Owner(store, workspace)}/{slug}.git/{path}", store, users));

        var cloud = app.MapGroup("/2.0").RequireVcsUser();
        cloud.MapGet("/user/workspaces", (HttpRequest request, RepositoryStore store) =>
            CloudPage(request, store.Owners().Select(owner => new { workspace = new { slug = owner, name = owner } }).ToList()));
        cloud.MapGet("/repositories/{workspace}", async (string workspace, HttpRequest request, RepositoryStore store) =>
        {
            var slug = CloudQuery(request, "slug");
            var repositories = store.Repositories(workspace).Where(r => r.Name.Contains(slug, StringComparison.OrdinalIgnoreCase));
            return CloudPage(request, await Task.WhenAll(repositories.Select(r => CloudRepository(store, r))));
        });
        cloud.MapGet("/repositories/{workspace}/{slug}", async (string workspace, string slug, RepositoryStore store) =>
            store.Find(workspace, slug) is { } found ? Results.Json(await CloudRepository(store, found)) : NotFound());
        cloud.MapGet("/repositories/{workspace}/{slug}/refs/branches", async (string workspace, string slug, HttpRequest request, RepositoryStore store) =>
            store.Find(workspace, slug) is { } found
                ? CloudPage(request, (await store.Branches(found))
                    .Where(b => b.Name.Contains(CloudQuery(request, "name"), StringComparison.OrdinalIgnoreCase))
                    .Select(b => new { name = b.Name, target = new { hash = b.Commit } }).ToList())
                : NotFound());
        cloud.MapGet("/repositories/{workspace}/{slug}/src/{commit}/{**path}", async (string workspace, string slug, string commit, string path, RepositoryStore store) =>
            store.Find(workspace, slug) is { } found && await store.File(found, commit, path) is { } content
                ? Results.File(content, "application/octet-stream")
                : NotFound());
        cloud.MapGet("/repositories/{workspace}/{slug}/commits", async (string workspace, string slug, string? path, string? include, HttpRequest request, RepositoryStore store) =>
            store.Find(workspace, slug) is { } found
                ? CloudPage(request, (await Log(found, include ?? "HEAD", path)).Select(hash => new { hash }).ToList())
                : NotFound());
        // A commit on the branch: a form field other than message, author, parents, files and
        // branch is a file with its content.
        cloud.MapPost("/repositories/{workspace}/{slug}/src", async (string workspace, string slug, HttpContext context, RepositoryStore store) =>
        {
            string[] meta = ["message", "author", "parents", "files", "branch"];
            var form = await context.Request.ReadFormAsync();
            // Bitbucket Cloud reads the files field as paths to delete and author as the commit's
            // author, while this stub drops both and always commits as the signed-in user.
            var files = form.Where(f => !meta.Contains(f.Key)).ToDictionary(f => f.Key, f => (byte[]?)Encoding.UTF8.GetBytes(f.Value.ToString()));
            var user = context.VcsUser();
            return store.Find(workspace, slug) is { } found && await store.Commit(found, form["branch"]!, form["message"]!, user.Login, user.Email ?? "", files) is not null
                ? Results.Created()
                : NotFound();
        });
        cloud.MapGet("/repositories/{workspace}/{slug}/pullrequests", (string workspace, string slug, HttpRequest request, RepositoryStore store) =>
            store.Find(workspace, slug) is { } found ? CloudPage(request, store.PullRequests(found).Select(CloudPullRequest).ToList()) : NotFound());
        cloud.MapPost("/repositories/{workspace}/{slug}/pullrequests", async (string workspace, string slug, JsonObject body, HttpContext context, RepositoryStore store) =>
            store.Find(workspace, slug) is { } found
                ? await OpenPullRequest(store, found, (string?)body["title"], (string?)body["source"]?["branch"]?["name"] ?? "",
                    (string?)body["destination"]?["branch"]?["name"] ?? "", context.VcsUser(), CloudPullRequest)
                : NotFound());

        // The Cloud site (BITBUCKET_CLOUD_URL) serves a reference's archive, its entries under
        // "{workspace}-{slug}-{short commit}/".
        app.MapGet("/{workspace}/{slug}/get/{file}", async (string workspace, string slug, string file, RepositoryStore store) =>
        {
            var zip = file.EndsWith(".zip");
            var reference = file[..^(zip ? 4 : 7)];
            return store.Find(workspace, slug) is { } found && await store.ResolveCommit(found, reference) is { } commit
                   && await store.Archive(found, commit, zip ? "zip" : "tar.gz", $"{found.Owner}-{found.Name}-{commit[..12]}/") is { } archive
                ? Results.File(archive, zip ? "application/zip" : "application/gzip")
                : NotFound();
        }).RequireVcsUser();
        return app;
    }

    private static string Owner(RepositoryStore store, string name) =>
        store.Owners().FirstOrDefault(o => o.Equals(name, StringComparison.OrdinalIgnoreCase)) ?? name;

    /// <summary>
    /// The commits of a reference, newest first, that changed the path when one is given.
    /// </summary>
    private static async Task<string[]> Log(VcsRepository repository, string reference, string? path)
    {
        var (_, output, _) = await RepositoryStore.Git(repository.GitDirectory, path is null ? ["log", "--format=%H", reference, "--"] : ["log", "--format=%H", reference, "--", path]);
        return Encoding.UTF8.GetString(output).Split('\n', StringSplitOptions.RemoveEmptyEntries);
    }

    private static async Task<IResult> OpenPullRequest(RepositoryStore store, VcsRepository repository, string? title, string source, string target, VcsUser user,
        Func<VcsPullRequest, object> answer)
    {
        if (await store.ResolveCommit(repository, "refs/heads/" + source) is null || await store.ResolveCommit(repository, "refs/heads/" + target) is null)
        {
            return Results.BadRequest(new { errors = new[] { new { message = "The source or the target branch does not exist." } } });
        }

        return Results.Json(answer(await store.OpenPullRequest(repository, title ?? "", source, target, user.Login)), statusCode: StatusCodes.Status201Created);
    }

    /// <summary>
    /// This stub always reports OPEN, for this answer and for CloudPullRequest, while Bitbucket
    /// reports a pull request's actual state.
    /// </summary>
    private static object DataCenterPullRequest(VcsPullRequest pullRequest) => new
    {
        id = pullRequest.Number, title = pullRequest.Title, state = "OPEN",
        fromRef = new { id = "refs/heads/" + pullRequest.Source }, toRef = new { id = "refs/heads/" + pullRequest.Target }
    };

    private static object CloudPullRequest(VcsPullRequest pullRequest) => new
    {
        id = pullRequest.Number, title = pullRequest.Title, state = "OPEN",
        source = new { branch = new { name = pullRequest.Source } }, destination = new { branch = new { name = pullRequest.Target } }
    };

    private static IResult NotFound() => Results.NotFound(new { errors = new[] { new { message = "Resource not found" } } });

    private static object Project(string owner) => new { key = owner.ToUpperInvariant(), id = RepositoryStore.StableId(owner), name = owner, type = "NORMAL" };

    private static object DataCenterRepository(VcsRepository repository) =>
        new { slug = repository.Name, name = repository.Name, @public = true, project = Project(repository.Owner) };

    private static async Task<object> CloudRepository(RepositoryStore store, VcsRepository repository) => new
    {
        full_name = repository.FullName,
        slug = repository.Name,
        is_private = true,
        mainbranch = new { name = await store.DefaultBranch(repository) },
        workspace = new { slug = repository.Owner, name = repository.Owner }
    };

    /// <summary>
    /// A Data Center page: the values from the offset start, limit of them (25 by default).
    /// </summary>
    private static IResult DataCenterPage<T>(HttpRequest request, IReadOnlyList<T> values)
    {
        var start = int.TryParse(request.Query["start"], out var s) ? s : 0;
        var limit = int.TryParse(request.Query["limit"], out var l) ? l : 25;
        var isLastPage = start + limit >= values.Count;
        return Results.Json(new { values = values.Skip(start).Take(limit), isLastPage, nextPageStart = isLastPage ? (int?)null : start + limit });
    }

    /// <summary>
    /// A Cloud page: page (from 1) of pagelen values (10 by default), with the absolute address
    /// of the next page while there is one.
    /// </summary>
    private static IResult CloudPage<T>(HttpRequest request, IReadOnlyList<T> values)
    {
        var page = int.TryParse(request.Query["page"], out var p) ? p : 1;
        var pagelen = int.TryParse(request.Query["pagelen"], out var l) ? l : 10;
        var query = request.Query.Where(q => q.Key != "page").SelectMany(q => q.Value.Select(v => KeyValuePair.Create(q.Key, v)))
            .Append(KeyValuePair.Create("page", (string?)(page + 1).ToString()));
        var next = page * pagelen < values.Count ? $"{request.Scheme}://{request.Host}{request.PathBase}{request.Path}{QueryString.Create(query)}" : null;
        // Bitbucket Cloud pages also carry size, page, pagelen and previous, while this stub
        // returns only values and next.
        return Results.Json(new { values = values.Skip((page - 1) * pagelen).Take(pagelen), next });
    }

    /// <summary>
    /// The text of a Cloud query 'field ~ "text"' (q), or "" when the query names no such field.
    /// </summary>
    private static string CloudQuery(HttpRequest request, string field) =>
        Regex.Match(request.Query["q"].ToString(), $"^{field}\\s*~\\s*\"(.*)\"$") is { Success: true } match ? match.Groups[1].Value : "";
}
