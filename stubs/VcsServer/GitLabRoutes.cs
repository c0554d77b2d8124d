// Stand-in for GitLab (REST v4 under /api/v4/) (part of stubs/VcsServer), not part of the product: the calls the
// service makes, answered from the repository store.
using System.Text.Json;
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.WebUtilities;

namespace Vcs;

/// <summary>
/// GitLab's projects (every repository; the owners are the namespaces, and an owner that is no
/// user is a group), their branches, archives, file deletes and merge requests. A request names
/// its user with PRIVATE-TOKEN or Authorization: Bearer.
/// </summary>
public static class GitLabRoutes
{
    public static IEndpointRouteBuilder MapGitLabRoutes(this IEndpointRouteBuilder app)
    {
        var api = app.MapGroup("/api/v4").RequireVcsUser(Authenticate);
        api.MapGet("/projects", (HttpContext context, RepositoryStore store) => Projects(context, store, store.Repositories()));
        api.MapGet("/groups/{group}/projects", async (HttpContext context, RepositoryStore store, VcsUsers users, string group) =>
        {
            var owner = store.Owners().FirstOrDefault(o => o.Equals(Uri.UnescapeDataString(group), StringComparison.OrdinalIgnoreCase));
            // The group is found only by its path, matched without regard to case; a numeric group
            // id, which GitLab also accepts, gives 404 here.
            return owner is null || users.All.Any(u => u.Login == owner) ? NotFound("Group") : await Projects(context, store, store.Repositories(owner));
        });
        api.MapGet("/projects/{id}", async (HttpContext context, RepositoryStore store, string id) =>
            Find(store, id) is { } repository ? Results.Json(await Project(context.Request, store, repository)) : NotFound("Project"));
        api.MapGet("/projects/{id}/repository/branches", Branches);
        api.MapGet("/projects/{id}/repository/archive.{format}", Archive);
        api.MapDelete("/projects/{id}/repository/files/{*path}", DeleteFile);
        api.MapPost("/projects/{id}/merge_requests", CreateMergeRequest);
        api.MapGet("/projects/{id}/merge_requests", (HttpContext context, RepositoryStore store, string id) =>
            Find(store, id) is { } repository ? Results.Json(Page(context, store.PullRequests(repository), p => p.Number).Select(MergeRequest)) : NotFound("Project"));
        return app;
    }

    private static VcsUser? Authenticate(HttpRequest request, VcsUsers users) =>
        request.Headers.TryGetValue("PRIVATE-TOKEN", out var token) ? users.FindByToken(token.ToString())
        : request.Headers.Authorization.ToString().StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? users.Authenticate(request) : null;

    /// <summary>
    /// A project by its number or its URL-encoded path ("owner%2Fname").
    /// </summary>
    private static VcsRepository? Find(RepositoryStore store, string id)
    {
        id = Uri.UnescapeDataString(id);
        var slash = id.LastIndexOf('/');
        return int.TryParse(id, out var number) ? store.Find(number) : slash > 0 ? store.Find(id[..slash], id[(slash + 1)..]) : null;
    }

    /// <summary>
    /// Projects by id, filtered by search (the name, or with search_namespaces the whole path).
    /// </summary>
    private static async Task<IResult> Projects(HttpContext context, RepositoryStore store, IEnumerable<VcsRepository> repositories)
    {
        var query = context.Request.Query;
        var search = query["search"].ToString();
        var namespaces = query["search_namespaces"] == "true";
        // The list is filtered by search and ordered by id ascending, whereas GitLab by default
        // orders projects by created_at descending.
        var found = repositories
            .Where(r => (namespaces ? r.FullName : r.Name).Contains(search, StringComparison.OrdinalIgnoreCase))
            .OrderBy(r => r.Id)
            .ToList();
        var projects = new List<object>();
        foreach (var repository in Page(context, found, r => r.Id))
        {
            projects.Add(await Project(context.Request, store, repository));
        }

        return Results.Json(projects);
    }

    private static async Task<object> Project(HttpRequest request, RepositoryStore store, VcsRepository repository)
    {
        var branches = await store.Branches(repository);
        return new
        {
            id = repository.Id,
            name = repository.Name,
            name_with_namespace = $"{repository.Owner} / {repository.Name}",
            path_with_namespace = repository.FullName,
            default_branch = await store.DefaultBranch(repository),
            visibility = "private",
            http_url_to_repo = $"{request.Scheme}://{request.Host}/git/{repository.FullName}.git",
            created_at = branches.Count == 0 ? (DateTime?)null : branches.Min(b => b.Date).UtcDateTime,
            last_activity_at = branches.Count == 0 ? (DateTime?)null : branches.Max(b => b.Date).UtcDateTime,
            empty_repo = branches.Count == 0
        };
    }

    private static async Task<IResult> Branches(HttpContext context, RepositoryStore store, string id)
    {
        if (Find(store, id) is not { } repository)
        {
            return NotFound("Project");
        }

        var defaultBranch = await store.DefaultBranch(repository);
        var search = context.Request.Query["search"].ToString();
        var branches = (await store.Branches(repository))
            .Where(b => b.Name.Contains(search, StringComparison.OrdinalIgnoreCase))
            .OrderBy(b => b.Name, StringComparer.Ordinal)
            .ToList();
        return Results.Json(Page(context, branches, null).Select(b => new
        {
            name = b.Name,
            commit = new { id = b.Commit },
            @protected = false,
            @default = b.Name == defaultBranch
        }));
    }

    /// <summary>
    /// The archive of a reference (sha), its entries under
    /// "{project}-{reference}-{commit}/" as GitLab names them.
    /// </summary>
    private static async Task<IResult> Archive(HttpContext context, RepositoryStore store, string id, string format)
    {
        if (Find(store, id) is not { } repository)
        {
            return NotFound("Project");
        }

        // Only zip and tar.gz are served; GitLab also offers tar, tar.bz2 and its other bzip2
        // names, which get 400 here.
        if (format is not ("zip" or "tar.gz"))
        {
            return Message(StatusCodes.Status400BadRequest, "Format is not supported");
        }

        // Without sha GitLab archives the default branch, but here the empty string goes to
        // ResolveCommit as it is.
        var reference = context.Request.Query["sha"].ToString();
        var commit = await store.ResolveCommit(repository, reference);
        if (commit is null)
        {
            return NotFound("Commit");
        }

        var name = $"{repository.Name}-{reference.Replace('/', '-')}-{commit}";
        var archive = await store.Archive(repository, commit, format, name + "/");
        return Results.File(archive!, "application/octet-stream", $"{name}.{format}");
    }

    /// <summary>
    /// Deletes a file (its URL-encoded path) from a branch in a commit by the token's user.
    /// </summary>
    private static async Task<IResult> DeleteFile(HttpContext context, RepositoryStore store, string id, string path, [FromBody] JsonElement body)
    {
        if (Find(store, id) is not { } repository)
        {
            return NotFound("Project");
        }

        path = Uri.UnescapeDataString(path);
        var branch = body.TryGetProperty("branch", out var b) ? b.GetString() : null;
        var message = body.TryGetProperty("commit_message", out var m) ? m.GetString() : null;
        if (string.IsNullOrEmpty(branch) || string.IsNullOrEmpty(message))
        {
            return Message(StatusCodes.Status400BadRequest, "branch, commit_message are missing");
        }

        if (await store.ResolveCommit(repository, "refs/heads/" + branch) is null)
        {
            return Message(StatusCodes.Status400BadRequest, "You can only create or edit files when you are on a branch");
        }

        if (await store.File(repository, "refs/heads/" + branch, path) is null)
        {
            return Message(StatusCodes.Status400BadRequest, "A file with this name doesn't exist");
        }

        var user = context.VcsUser();
        await store.Commit(repository, branch, message, user.Login, user.Email ?? $"{user.Login}@example.com", new Dictionary<string, byte[]?> { [path] = null });
        return Results.NoContent();
    }

    private static async Task<IResult> CreateMergeRequest(HttpContext context, RepositoryStore store, string id, [FromBody] JsonElement body)
    {
        if (Find(store, id) is not { } repository)
        {
            return NotFound("Project");
        }

        string? Field(string name) => body.TryGetProperty(name, out var value) ? value.GetString() : null;
        var (source, target, title) = (Field("source_branch"), Field("target_branch"), Field("title"));
        if (string.IsNullOrEmpty(title) || source is null || target is null || source == target
            || await store.ResolveCommit(repository, "refs/heads/" + source) is null || await store.ResolveCommit(repository, "refs/heads/" + target) is null)
        {
            return Message(StatusCodes.Status400BadRequest, "Invalid title, source_branch or target_branch");
        }

        var mergeRequest = await store.OpenPullRequest(repository, title, source, target, context.VcsUser().Login);
        return Results.Json(MergeRequest(mergeRequest), statusCode: StatusCodes.Status201Created);
    }

    private static object MergeRequest(VcsPullRequest p) => new
    {
        iid = p.Number, title = p.Title, source_branch = p.Source, target_branch = p.Target, state = "opened", author = new { username = p.Author }
    };

    /// <summary>
    /// One page as GitLab pages: keyset (pagination=keyset, id_after) or offset (page, per_page,
    /// with the x-total header), 20 per page unless per_page says otherwise (100 at most), and a
    /// Link header to the next page.
    /// </summary>
    private static List<T> Page<T>(HttpContext context, IReadOnlyList<T> items, Func<T, int>? id)
    {
        var query = context.Request.Query;
        var perPage = Math.Clamp(int.TryParse(query["per_page"], out var size) ? size : 20, 1, 100);
        List<T> page;
        string? next = null;
        if (id is not null && query["pagination"] == "keyset")
        {
            var after = long.TryParse(query["id_after"], out var cursor) ? cursor : long.MinValue;
            var rest = items.Where(i => id(i) > after).ToList();
            page = rest.Take(perPage).ToList();
            if (rest.Count > perPage)
            {
                next = Link(context, "id_after", id(page[^1]));
            }
        }
        else
        {
            var number = Math.Max(int.TryParse(query["page"], out var n) ? n : 1, 1);
            page = items.Skip((number - 1) * perPage).Take(perPage).ToList();
            // Only x-total is set, while GitLab's offset pagination also sends x-total-pages,
            // x-page, x-per-page, x-next-page and x-prev-page.
            context.Response.Headers["x-total"] = items.Count.ToString();
            if (number * perPage < items.Count)
            {
                next = Link(context, "page", number + 1);
            }
        }

        if (next is not null)
        {
            // The Link header names only the next page; GitLab also gives first, last and prev
            // links for offset pages.
            context.Response.Headers.Link = $"<{next}>; rel=\"next\"";
        }

        return page;
    }

    private static string Link(HttpContext context, string name, int value)
    {
        var request = context.Request;
        var query = request.Query.ToDictionary(q => q.Key, q => (string?)q.Value.ToString());
        query[name] = value.ToString();
        return QueryHelpers.AddQueryString(UriHelper.BuildAbsolute(request.Scheme, request.Host, request.PathBase, request.Path), query);
    }

    private static IResult NotFound(string what) => Message(StatusCodes.Status404NotFound, $"404 {what} Not Found");

    private static IResult Message(int status, string message) => Results.Json(new { message }, statusCode: status);
}
