// Stand-in for Azure DevOps (/{organization}/{project}/_apis/) (part of stubs/VcsServer), not part of the product: the calls the
// service makes, answered from the repository store.
namespace Vcs;

/// <summary>
/// Azure DevOps Git REST API (7.1) of any organization: the store's owners are its projects.
/// Personal access tokens come as Basic auth with any user name.
/// </summary>
public static class AzureDevOpsRoutes
{
    public static IEndpointRouteBuilder MapAzureDevOpsRoutes(this IEndpointRouteBuilder app)
    {
        var organization = app.MapGroup("/{organization}").RequireVcsUser();
        organization.MapGet("/_apis/projects", (HttpRequest request, string organization, RepositoryStore store) =>
            Results.Json(List(store.Owners().Select(owner => Project(request, organization, owner)))));
        organization.MapGet("/_apis/git/repositories", (HttpRequest request, string organization, RepositoryStore store) =>
            Repositories(request, organization, store, null));
        organization.MapGet("/{project}/_apis/git/repositories", (HttpRequest request, string organization, string project, RepositoryStore store) =>
            Repositories(request, organization, store, project));
        organization.MapGet("/_apis/git/repositories/{id:guid}", async (HttpRequest request, string organization, Guid id, RepositoryStore store) =>
            store.Find(id) is { } repository ? Results.Json(await Repository(request, organization, store, repository)) : Results.NotFound());
        organization.MapGet("/_apis/git/repositories/{id:guid}/refs", Refs);
        organization.MapGet("/_apis/git/repositories/{id:guid}/items", Items);
        organization.MapPost("/_apis/git/repositories/{id:guid}/pushes", Push);
        return app;
    }

    private static object List(IEnumerable<object> values)
    {
        var list = values.ToList();
        return new { count = list.Count, value = list };
    }

    private static string OrganizationUrl(HttpRequest request, string organization) => $"{request.Scheme}://{request.Host}/{organization}";

    private static object Project(HttpRequest request, string organization, string owner)
    {
        var id = RepositoryStore.StableGuid(owner);
        return new { id, name = owner, url = $"{OrganizationUrl(request, organization)}/_apis/projects/{id}", state = "wellFormed" };
    }

    private static async Task<IResult> Repositories(HttpRequest request, string organization, RepositoryStore store, string? project)
    {
        if (project is not null && !store.Owners().Contains(project, StringComparer.OrdinalIgnoreCase))
        {
            return Results.NotFound();
        }

        var repositories = new List<object>();
        foreach (var repository in store.Repositories(project))
        {
            repositories.Add(await Repository(request, organization, store, repository));
        }

        return Results.Json(List(repositories));
    }

    private static async Task<object> Repository(HttpRequest request, string organization, RepositoryStore store, VcsRepository repository)
    {
        var defaultBranch = await store.DefaultBranch(repository);
        var projectId = RepositoryStore.StableGuid(repository.Owner);
        return new
        {
            id = repository.Guid,
            name = repository.Name,
            url = $"{OrganizationUrl(request, organization)}/{projectId}/_apis/git/repositories/{repository.Guid}",
            project = new { id = projectId, name = repository.Owner },
            defaultBranch = defaultBranch is null ? null : "refs/heads/" + defaultBranch,
            remoteUrl = $"{request.Scheme}://{request.Host}/git/{repository.FullName}.git",
            size = new DirectoryInfo(repository.GitDirectory).EnumerateFiles("*", SearchOption.AllDirectories).Sum(file => file.Length)
        };
    }

    /// <summary>
    /// The branches as refs, narrowed by filter (a prefix after "refs/", e.g. "heads/").
    /// </summary>
    private static async Task<IResult> Refs(Guid id, string? filter, RepositoryStore store)
    {
        if (store.Find(id) is not { } repository)
        {
            return Results.NotFound();
        }

        var branches = await store.Branches(repository);
        // This stub lists only branches, under refs/heads/, while the real refs API also returns
        // tags and other refs, so a filter such as "tags/" gives an empty list here.
        return Results.Json(List(branches
            .Select(branch => (Name: "refs/heads/" + branch.Name, branch.Commit))
            .Where(reference => reference.Name.StartsWith("refs/" + filter, StringComparison.Ordinal))
            .Select(reference => new { name = reference.Name, objectId = reference.Commit })));
    }

    /// <summary>
    /// The folder "/" of a branch (the default one when none is named) as a zip ($format=zip),
    /// entries without a leading folder.
    /// </summary>
    private static async Task<IResult> Items(HttpRequest request, Guid id, RepositoryStore store)
    {
        if (store.Find(id) is not { } repository)
        {
            return Results.NotFound();
        }

        // The real Items API also returns the metadata or content of single files and folders, in
        // other formats, while this stub answers everything but the zip of the folder / with 400.
        if (request.Query["$format"] != "zip" || request.Query["path"] != "/")
        {
            return Results.BadRequest(new { message = "Only the zip of the folder / is served." });
        }

        var branch = request.Query["versionDescriptor.version"].ToString() is { Length: > 0 } version ? version : await store.DefaultBranch(repository);
        var archive = await store.Archive(repository, "refs/heads/" + branch, "zip", "");
        return archive is null ? Results.NotFound() : Results.File(archive, "application/zip", $"{repository.Name}.zip");
    }

    private sealed record PushBody(List<RefUpdate> RefUpdates, List<PushCommit> Commits);

    private sealed record RefUpdate(string Name, string OldObjectId);

    private sealed record PushCommit(string Comment, List<Change> Changes);

    private sealed record Change(string ChangeType, ItemPath Item);

    private sealed record ItemPath(string Path);

    /// <summary>
    /// A push of commits with delete changes onto one branch whose head is OldObjectId.
    /// </summary>
    private static async Task<IResult> Push(HttpContext context, Guid id, PushBody push, RepositoryStore store)
    {
        if (store.Find(id) is not { } repository)
        {
            return Results.NotFound();
        }

        // The real pushes API also takes add, edit and rename changes and more than one ref
        // update, while this stub answers any of them with 400.
        if (push.RefUpdates is not [{ Name: var name, OldObjectId: var oldObjectId }] || !name.StartsWith("refs/heads/", StringComparison.Ordinal)
            || push.Commits.SelectMany(commit => commit.Changes).Any(change => change.ChangeType != "delete"))
        {
            return Results.BadRequest(new { message = "Only one branch update with delete changes is served." });
        }

        var branch = name["refs/heads/".Length..];
        if (await store.ResolveCommit(repository, name) != oldObjectId)
        {
            return Results.Conflict(new { message = $"The ref {name} is not at {oldObjectId}." });
        }

        foreach (var change in push.Commits.SelectMany(commit => commit.Changes))
        {
            if (await store.File(repository, name, change.Item.Path) is null)
            {
                return Results.NotFound(new { message = $"The item {change.Item.Path} could not be found." });
            }
        }

        var user = context.VcsUser();
        foreach (var commit in push.Commits)
        {
            await store.Commit(repository, branch, commit.Comment, user.Login, user.Email ?? user.Login,
                commit.Changes.ToDictionary(change => change.Item.Path, _ => (byte[]?)null));
        }

        return Results.StatusCode(StatusCodes.Status201Created);
    }
}
