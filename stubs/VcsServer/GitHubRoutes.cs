// Stand-in for GitHub (REST under /api/v3/ and GraphQL) (part of stubs/VcsServer), not part of the product: the calls the
// service makes, answered from the repository store.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Vcs;

/// <summary>
/// GitHub Enterprise Server's paths: REST under /api/v3, GraphQL at /api/graphql, raw files at
/// /raw/{owner}/{repo}/{ref}/{path}. Owners that are users of users.json are users, the others
/// organizations; every repository is public and visible to every user.
/// </summary>
public static partial class GitHubRoutes
{
    public static IEndpointRouteBuilder MapGitHubRoutes(this IEndpointRouteBuilder app)
    {
        // The JWT's signature, iss and exp are checked, but iat is not read at all.
        app.MapPost("/api/v3/app/installations/{id}/access_tokens", InstallationToken);
        app.MapGet("/raw/{owner}/{name}/{commit}/{**path}", async (string owner, string name, string commit, string path, RepositoryStore store) =>
            store.Find(owner, name) is { } repository && await store.File(repository, commit, path) is { } bytes
                ? Results.Bytes(bytes, "application/octet-stream")
                : NotFound());
        app.MapPost("/api/graphql", GraphQl).RequireVcsUser();

        var api = app.MapGroup("/api/v3").RequireVcsUser();
        api.MapGet("/user/repos", async (HttpContext context, RepositoryStore store, VcsUsers users) =>
            Page(context, await Task.WhenAll(store.Repositories().Select(r => Repository(context.Request, store, users, r)))));
        api.MapGet("/user/orgs", (HttpContext context, RepositoryStore store, VcsUsers users) =>
            Page(context, store.Owners().Where(o => IsOrganization(users, o)).Select(o => (object)new { login = o }).ToList()));
        api.MapGet("/orgs/{org}/repos", async (HttpContext context, string org, RepositoryStore store, VcsUsers users) =>
            IsOrganization(users, org) && store.Owners().Contains(org)
                ? Results.Json(Page(context, await Task.WhenAll(store.Repositories(org).Select(r => Repository(context.Request, store, users, r)))))
                : NotFound());
        // Every repository in the store is listed for any app token, where GitHub lists only those
        // the installation was granted.
        api.MapGet("/installation/repositories", async (HttpContext context, RepositoryStore store, VcsUsers users) =>
        {
            var repositories = await Task.WhenAll(store.Repositories().Select(r => Repository(context.Request, store, users, r)));
            return context.VcsUser().App is null
                ? Results.Json(new { message = "A JSON web token or installation token of an app is required" }, statusCode: 403)
                : Results.Json(new { total_count = repositories.Length, repositories = Page(context, repositories) });
        });
        api.MapGet("/repositories/{id:int}", (HttpContext context, int id, RepositoryStore store, VcsUsers users) =>
            Answer(store.Find(id), r => Repository(context.Request, store, users, r)));
        api.MapGet("/repositories/{id:int}/branches", (HttpContext context, int id, RepositoryStore store) =>
            Answer(store.Find(id), async r => Page(context, (await store.Branches(r))
                .Select(b => (object)new { name = b.Name, commit = new { sha = b.Commit }, @protected = false }).ToList())));
        api.MapGet("/repositories/{id:int}/contents/{**path}", (HttpContext context, int id, string? path, RepositoryStore store) =>
            Answer(store.Find(id), r => Contents(context.Request, store, r, path ?? "")));
        api.MapDelete("/repositories/{id:int}/contents/{**path}", (HttpContext context, int id, string path, RepositoryStore store) =>
            Answer(store.Find(id), r => DeleteFile(context, store, r, path)));
        api.MapGet("/repos/{owner}/{name}", (HttpContext context, string owner, string name, RepositoryStore store, VcsUsers users) =>
            Answer(store.Find(owner, name), r => Repository(context.Request, store, users, r)));
        api.MapGet("/repos/{owner}/{name}/pulls", (HttpContext context, string owner, string name, RepositoryStore store) =>
            Answer(store.Find(owner, name), r => Task.FromResult<object>(Page(context, store.PullRequests(r).Select(PullRequest).ToList()))));
        api.MapPost("/repos/{owner}/{name}/pulls", (HttpContext context, string owner, string name, RepositoryStore store) =>
            Answer(store.Find(owner, name), r => OpenPullRequest(context, store, r)));
        api.MapGet("/repos/{owner}/{name}/contents/{**path}", (HttpContext context, string owner, string name, string? path, RepositoryStore store) =>
            Answer(store.Find(owner, name), r => Contents(context.Request, store, r, path ?? "")));
        return app;
    }

    private static string Base(HttpRequest request) => $"{request.Scheme}://{request.Host}";

    private static IResult NotFound(string message = "Not Found") => Results.Json(new { message }, statusCode: 404);

    private static async Task<IResult> Answer(VcsRepository? repository, Func<VcsRepository, Task<object>> answer)
    {
        var result = repository is null ? NotFound() : await answer(repository);
        return result as IResult ?? Results.Json(result);
    }

    private static async Task<object> Repository(HttpRequest request, RepositoryStore store, VcsUsers users, VcsRepository repository)
    {
        var dates = (await store.Branches(repository)).Select(b => b.Date).DefaultIfEmpty(DateTimeOffset.UnixEpoch).ToList();
        return new
        {
            id = repository.Id,
            name = repository.Name,
            full_name = repository.FullName,
            @private = false,
            owner = new { login = repository.Owner, type = IsOrganization(users, repository.Owner) ? "Organization" : "User" },
            default_branch = await store.DefaultBranch(repository),
            url = $"{Base(request)}/api/v3/repos/{repository.FullName}",
            clone_url = $"{Base(request)}/git/{repository.FullName}.git",
            created_at = dates.Min(),
            updated_at = dates.Max(),
            pushed_at = dates.Max()
        };
    }

    private static bool IsOrganization(VcsUsers users, string owner) => users.All.All(u => u.Login != owner);

    /// <summary>
    /// A folder's entries, or a file with its content, at ?ref= (else the default branch).
    /// </summary>
    private static async Task<object> Contents(HttpRequest request, RepositoryStore store, VcsRepository repository, string path)
    {
        var reference = request.Query["ref"].FirstOrDefault() ?? await store.DefaultBranch(repository) ?? "HEAD";
        path = path.Trim('/');
        if (await store.ResolveCommit(repository, reference) is not { } commit)
        {
            return NotFound($"No commit found for the ref {reference}");
        }

        var entry = path.Length == 0
            ? new VcsEntry("", "tree", commit, 0)
            : await store.Entry(repository, commit, path);
        if (entry is null)
        {
            return NotFound();
        }

        object Item(VcsEntry e) => new
        {
            type = e.Type == "tree" ? "dir" : "file",
            name = Path.GetFileName(e.Path),
            path = e.Path,
            sha = e.Sha,
            size = e.Size,
            url = $"{Base(request)}/api/v3/repos/{repository.FullName}/contents/{e.Path}?ref={Uri.EscapeDataString(reference)}",
            download_url = e.Type == "tree" ? null : $"{Base(request)}/raw/{repository.FullName}/{commit}/{e.Path}"
        };

        return entry.Type == "tree"
            ? (await store.Tree(repository, commit, path, recursive: false))!.Select(Item).ToList()
            : Item(entry);
    }

    private static object PullRequest(VcsPullRequest pull) => new
    {
        number = pull.Number,
        title = pull.Title,
        state = "open",
        head = new { @ref = pull.Source },
        @base = new { @ref = pull.Target },
        user = new { login = pull.Author }
    };

    /// <summary>
    /// Opens a pull request from "head" to "base" (Octokit sends the JSON body as form data); both
    /// must be branches of the repository.
    /// </summary>
    private static async Task<object> OpenPullRequest(HttpContext context, RepositoryStore store, VcsRepository repository)
    {
        var body = (await JsonDocument.ParseAsync(context.Request.Body)).RootElement;
        var (head, target) = (body.GetProperty("head").GetString()!, body.GetProperty("base").GetString()!);
        // Only the existence of both branches is checked; GitHub also rejects with 422 a request
        // whose head equals base, which this stub accepts.
        if (await store.ResolveCommit(repository, "refs/heads/" + head) is null || await store.ResolveCommit(repository, "refs/heads/" + target) is null)
        {
            return Results.Json(new { message = "Validation Failed" }, statusCode: 422);
        }

        // A body without title, head or base makes GetProperty throw KeyNotFoundException, so the
        // caller gets a server error instead of GitHub's 422.
        var pull = await store.OpenPullRequest(repository, body.GetProperty("title").GetString()!, head, target, context.VcsUser().Login);
        return Results.Json(PullRequest(pull), statusCode: 201);
    }

    /// <summary>
    /// Deletes a file from a branch ("branch", else the default one) in a commit with "message" by
    /// the user, when "sha" is the file's blob there. Octokit sends the JSON body as form data.
    /// </summary>
    private static async Task<object> DeleteFile(HttpContext context, RepositoryStore store, VcsRepository repository, string path)
    {
        var body = (await JsonDocument.ParseAsync(context.Request.Body)).RootElement;
        var branch = body.TryGetProperty("branch", out var value) ? value.GetString()! : (await store.DefaultBranch(repository))!;
        var entry = await store.Entry(repository, "refs/heads/" + branch, path);
        if (entry is not { Type: "blob" })
        {
            return NotFound();
        }

        // A body without sha (or, further down, without message) throws KeyNotFoundException here,
        // a server error rather than GitHub's 422 for a missing required field.
        if (entry.Sha != body.GetProperty("sha").GetString())
        {
            return Results.Json(new { message = $"{path} does not match {body.GetProperty("sha").GetString()}" }, statusCode: 409);
        }

        var user = context.VcsUser();
        var message = body.GetProperty("message").GetString()!;
        var commit = await store.Commit(repository, branch, message, user.Login, user.Email ?? $"{user.Login}@users.noreply", new Dictionary<string, byte[]?> { [path] = null });
        return new { content = (object?)null, commit = new { sha = commit, message } };
    }

    /// <summary>
    /// One page of a list (?per_page=, default 30, at most 100; ?page=, from 1), with a Link header
    /// naming the next and last pages while there are more.
    /// </summary>
    private static List<object> Page(HttpContext context, IReadOnlyList<object> items)
    {
        var (perPage, page) = PageOf(context.Request);
        var last = Math.Max(1, (items.Count + perPage - 1) / perPage);
        // Only next and last links are written; GitHub also sends first and prev links once past
        // the first page.
        if (page < last)
        {
            var url = $"{Base(context.Request)}{context.Request.Path}?per_page={perPage}&page=";
            context.Response.Headers.Append("Link", $"<{url}{page + 1}>; rel=\"next\", <{url}{last}>; rel=\"last\"");
        }

        return items.Skip((page - 1) * perPage).Take(perPage).ToList();
    }

    private static (int PerPage, int Page) PageOf(HttpRequest request) =>
        (Math.Clamp(int.TryParse(request.Query["per_page"], out var perPage) ? perPage : 30, 1, 100),
            Math.Max(1, int.TryParse(request.Query["page"], out var page) ? page : 1));

    /// <summary>
    /// An installation token for the app whose JWT (RS256, signed with the app's private key,
    /// iss = app id, not expired) asks for its installation.
    /// </summary>
    private static IResult InstallationToken(HttpRequest request, string id, VcsUsers users)
    {
        var parts = request.Headers.Authorization.ToString().Split(' ').Last().Split('.');
        var app = parts.Length != 3 ? null : users.All.FirstOrDefault(u => u.App is { } a && a.InstallationId == id && Verify(a, parts));
        return app is null
            ? Results.Json(new { message = "A JSON web token could not be decoded" }, statusCode: 401)
            : Results.Json(new { token = users.IssueToken(app), expires_at = DateTimeOffset.UtcNow.AddHours(1) }, statusCode: 201);

        static bool Verify(VcsApp app, string[] parts)
        {
            using var rsa = RSA.Create();
            rsa.ImportFromPem(app.PublicKey);
            var payload = JsonDocument.Parse(Base64Url(parts[1])).RootElement;
            return rsa.VerifyData(Encoding.ASCII.GetBytes(parts[0] + "." + parts[1]), Base64Url(parts[2]), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
                   && payload.GetProperty("iss").GetString() == app.AppId
                   && payload.GetProperty("exp").GetInt64() > DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        }

        static byte[] Base64Url(string text) =>
            Convert.FromBase64String(text.Replace('-', '+').Replace('_', '/').PadRight(text.Length + (4 - text.Length % 4) % 4, '='));
    }

    /// <summary>
    /// viewer.repositories(first:, after:, ownerAffiliations:) of the query text: the repositories
    /// the viewer owns (OWNER), of other users (COLLABORATOR) and of organizations
    /// (ORGANIZATION_MEMBER; without ownerAffiliations OWNER and COLLABORATOR), by full name.
    /// </summary>
    private static async Task<IResult> GraphQl(HttpContext context, RepositoryStore store, VcsUsers users)
    {
        var query = (await JsonDocument.ParseAsync(context.Request.Body)).RootElement.GetProperty("query").GetString()!;
        // Only a query with the literal text viewer{repositories(...) is understood; any other
        // query, or one without first:, leaves an empty group, and int.Parse then throws instead
        // of answering as GitHub would.
        var arguments = RepositoriesArguments().Match(query).Groups[1].Value;
        var first = int.Parse(Regex.Match(arguments, @"first:(\d+)").Groups[1].Value);
        var after = Regex.Match(arguments, "after:\"([^\"]*)\"") is { Success: true } cursor
            ? int.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(cursor.Groups[1].Value))["cursor:".Length..])
            : 0;
        var affiliations = Regex.Match(arguments, @"ownerAffiliations:\[([^\]]*)\]") is { Success: true } list ? list.Groups[1].Value : "OWNER,COLLABORATOR";
        var viewer = context.VcsUser().Login;
        var visible = store.Repositories().Where(r => affiliations.Contains(
            IsOrganization(users, r.Owner) ? "ORGANIZATION_MEMBER" : r.Owner == viewer ? "OWNER" : "COLLABORATOR")).ToList();

        var nodes = new List<object>();
        foreach (var repository in visible.Skip(after).Take(first))
        {
            var dates = (await store.Branches(repository)).Select(b => b.Date).DefaultIfEmpty(DateTimeOffset.UnixEpoch).ToList();
            nodes.Add(new
            {
                databaseId = repository.Id,
                name = repository.Name,
                isPrivate = false,
                nameWithOwner = repository.FullName,
                isInOrganization = IsOrganization(users, repository.Owner),
                defaultBranchRef = await store.DefaultBranch(repository) is { } branch ? new { name = branch } : null,
                licenseInfo = (object?)null,
                owner = new { login = repository.Owner },
                createdAt = dates.Min(),
                pushedAt = dates.Max(),
                updatedAt = dates.Max()
            });
        }

        var end = after + nodes.Count;
        return Results.Json(new
        {
            data = new
            {
                viewer = new
                {
                    repositories = new
                    {
                        totalCount = visible.Count,
                        pageInfo = new
                        {
                            hasNextPage = end < visible.Count,
                            endCursor = nodes.Count == 0 ? null : Convert.ToBase64String(Encoding.UTF8.GetBytes($"cursor:{end}"))
                        },
                        nodes
                    }
                }
            }
        });
    }

    [GeneratedRegex(@"viewer\{repositories\(([^)]*)\)")]
    private static partial Regex RepositoriesArguments();
}
