// Stand-in for Gitea (/api/v1/) (part of stubs/VcsServer), not part of the product: the calls the
// service makes, answered from the repository store.
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.AspNetCore.Mvc;

namespace Vcs;

public static class GiteaRoutes
{
    // Gitea's [api] DEFAULT_PAGING_NUM and MAX_RESPONSE_ITEMS out of the box.
    private const int DefaultLimit = 30;
    private const int MaxLimit = 50;

    /// <summary>
    /// Authorization: token X (or any scheme VcsUsers reads). Every repository is visible to
    /// every user.
    /// </summary>
    public static IEndpointRouteBuilder MapGiteaRoutes(this IEndpointRouteBuilder app)
    {
        var api = app.MapGroup("/api/v1");
        api.MapGet("/user", (HttpContext context) =>
        {
            var user = context.VcsUser();
            return Results.Json(new { id = RepositoryStore.StableId(user.Login), login = user.Login, username = user.Login });
        }).RequireVcsUser();

        api.MapGet("/repos/search", async (HttpContext context, RepositoryStore store, string? q) =>
        {
            var found = store.Repositories().Where(r => string.IsNullOrEmpty(q) || r.Name.Contains(q, StringComparison.OrdinalIgnoreCase)).ToList();
            var data = new List<object>();
            foreach (var repository in Page(context, found))
            {
                data.Add(await Repository(store, repository));
            }

            return Results.Json(new { ok = true, data });
        }).RequireVcsUser();

        var repos = api.MapGroup("/repos/{owner}/{repo}").RequireVcsUser();
        repos.MapGet("", async (RepositoryStore store, string owner, string repo) =>
            store.Find(owner, repo) is { } repository ? Results.Json(await Repository(store, repository)) : Results.NotFound());

        repos.MapGet("/branches", async (HttpContext context, RepositoryStore store, string owner, string repo) =>
            store.Find(owner, repo) is { } repository
                ? Results.Json(Page(context, await store.Branches(repository)).Select(b => new { name = b.Name, commit = new { id = b.Commit } }))
                : Results.NotFound());

        // {ref}.zip or {ref}.tar.gz, with the repository's name as the entries' root folder.
        repos.MapGet("/archive/{**archive}", async (RepositoryStore store, string owner, string repo, string archive) =>
        {
            var format = archive.EndsWith(".zip") ? "zip" : archive.EndsWith(".tar.gz") ? "tar.gz" : null;
            var repository = store.Find(owner, repo);
            var bytes = format is null || repository is null
                ? null
                : await store.Archive(repository, archive[..^(format.Length + 1)], format, repository.Name + "/");
            return bytes is null ? Results.NotFound() : Results.File(bytes, format == "zip" ? "application/zip" : "application/gzip");
        });

        // A file's metadata (Gitea 1.24+) at a reference.
        repos.MapGet("/contents-ext/{**path}", async (RepositoryStore store, string owner, string repo, string path, string @ref) =>
        {
            var repository = store.Find(owner, repo);
            var blob = repository is null ? null : await Blob(store, repository, @ref, path);
            return blob is null ? Results.NotFound() : Results.Json(new { file_contents = new { sha = blob.Sha } });
        });

        // Deletes a file in one commit by the token's user; the sha must be the file's current blob.
        repos.MapDelete("/contents/{**path}", async (HttpContext context, RepositoryStore store, string owner, string repo, string path, [FromBody] DeleteFile body) =>
        {
            var repository = store.Find(owner, repo);
            // Gitea takes the repository's default branch when branch is left out, but this stub
            // always uses body.Branch as sent.
            var blob = repository is null ? null : await Blob(store, repository, "refs/heads/" + body.Branch, path);
            if (blob is null)
            {
                return Results.NotFound();
            }

            if (blob.Sha != body.Sha)
            {
                return Results.UnprocessableEntity(new { message = $"sha does not match [given: {body.Sha}, expected: {blob.Sha}]" });
            }

            var user = context.VcsUser();
            var commit = await store.Commit(repository!, body.Branch, body.Message, user.Login,
                user.Email ?? $"{user.Login}@noreply.localhost", new Dictionary<string, byte[]?> { [path] = null });
            return Results.Json(new { commit = new { sha = commit } });
        });
        return app;
    }

    private sealed record DeleteFile(string Sha, string Branch, string Message);

    private static async Task<object> Repository(RepositoryStore store, VcsRepository repository)
    {
        var branches = await store.Branches(repository);
        return new
        {
            id = repository.Id,
            name = repository.Name,
            full_name = repository.FullName,
            default_branch = await store.DefaultBranch(repository),
            created_at = Directory.GetCreationTimeUtc(repository.GitDirectory),
            updated_at = branches.Count == 0 ? (DateTimeOffset?)null : branches.Max(b => b.Date),
            empty = branches.Count == 0
        };
    }

    private static async Task<VcsEntry?> Blob(RepositoryStore store, VcsRepository repository, string reference, string path) =>
        await store.Entry(repository, reference, path) is { Type: "blob" } blob ? blob : null;

    /// <summary>
    /// The page of the page and limit query parameters, with a Link header to the next page when
    /// there is one, as Gitea pages its lists.
    /// </summary>
    private static IEnumerable<T> Page<T>(HttpContext context, IReadOnlyList<T> items)
    {
        var query = context.Request.Query;
        var page = int.TryParse(query["page"], out var p) && p > 0 ? p : 1;
        var limit = int.TryParse(query["limit"], out var l) && l > 0 ? Math.Min(l, MaxLimit) : DefaultLimit;
        if ((long)page * limit < items.Count)
        {
            var next = new QueryBuilder(query.Where(q => q.Key != "page").SelectMany(q => q.Value.Select(v => KeyValuePair.Create(q.Key, v ?? ""))))
            {
                { "page", (page + 1).ToString() }
            };
            var request = context.Request;
            // Only a next link is written; Gitea also sends last, first and prev links and an
            // X-Total-Count header with its lists.
            context.Response.Headers.Link = $"<{request.Scheme}://{request.Host}{request.PathBase}{request.Path}{next}>; rel=\"next\"";
        }

        return items.Skip((page - 1) * limit).Take(limit);
    }
}
