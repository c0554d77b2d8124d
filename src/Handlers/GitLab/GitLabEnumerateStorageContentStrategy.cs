/*
 * Answers a storage-content enumeration request by listing the GitLab projects a personal access
 * token can reach, either all at once or one page at a time. Without pagination, every matching
 * project is fetched and converted in one pass. With pagination, prioritized repositories
 * (caller-supplied or previously scanned) are looked up by id first and fill the page ahead of the
 * regular listing, which then continues from a project-id cursor. The prioritized list, with its
 * updated shown flags, goes back to the caller together with its hash inside the next pagination.
 * Exceptions raised after the credential check become an Error response instead of propagating.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Mddso.Common.Events;
using Mddso.Common.Events.Discovery;
using Mddso.Common.Helpers;
using Mddso.Common.Models.Pagination;
using Mddso.Common.RpcResponses;
using Mddso.Common.Services.Interfaces.ServiceSpecific;
using Mddso.Common.Services.Interfaces.ServiceSpecific.Strategies;
using Microsoft.Extensions.Logging;
using jalridex.mdss.eventbus.common;
using Jalridex.Mddso.SourceCode.Factories.GitLab;
using Jalridex.Mddso.SourceCode.Helpers.GitLab;
using Jalridex.Mddso.SourceCode.Models.GitLab;

namespace Jalridex.Mddso.SourceCode.Handlers.GitLab;

/// <summary>
///     Strategy to enumerate GitLab repositories, accessible with the builtin SDK.
///     It supports the regular enumeration and the search of repositories.
/// </summary>
internal class GitLabEnumerateStorageContentStrategy : IEnumerateStorageContentStrategy
{
    /// <summary>
    /// The factory supplies the SDK client used for per-id lookups of prioritized repositories; the
    /// pagination helper builds listing URLs and performs the REST project requests.
    /// </summary>
    private readonly IGitLabClientFactory gitLabClientFactory;
    private readonly IGitLabPaginationHelper gitLabPaginationHelper;
    private readonly RepositoryHelper repositoryHelper;
    private readonly ILogger<GitLabEnumerateStorageContentStrategy> logger;

    public GitLabEnumerateStorageContentStrategy(IGitLabClientFactory gitLabClientFactory,
        IGitLabPaginationHelper gitLabPaginationHelper, RepositoryHelper repositoryHelper,
        ILogger<GitLabEnumerateStorageContentStrategy> logger)
    {
        this.gitLabClientFactory = gitLabClientFactory;
        this.gitLabPaginationHelper = gitLabPaginationHelper;
        this.repositoryHelper = repositoryHelper;
        this.logger = logger;
    }

    /// <summary>
    /// Returns Failure for wrong credentials or a failed listing request. Otherwise it returns
    /// Success with serialized repositories, plus the next pagination and updated prioritized list
    /// when paginated.
    /// </summary>
    public async Task<EnumerateStorageContentRpcResponse> EnumerateStorageContent(StorageMessage storageMessage,
        EnumerateStorageContentEvent enumerateStorageContentEvent,
        CredentialsMessage? credentialMessage = null,
        CancellationToken cancellationToken = default)
    {
        // Checked before the try block, so cancellation here propagates as an exception rather
        // than becoming an Error response.
        cancellationToken.ThrowIfCancellationRequested();

        // GitLab supports only personal access token credentials when using the API
        if (credentialMessage is not GitLabPersonalTokenCredentialsMessage gitLabCredentials)
        {
            logger.LogError("Invalid credentials type for GitLab storage content enumeration");
            return new EnumerateStorageContentRpcResponse
            {
                Result = RpcResponse.ResultType.Failure,
                ResponseMessage = "Invalid credentials type for GitLab"
            };
        }

        try
        {
            var connectionName = storageMessage.Name;
            var storageId = storageMessage.Id;
            var search = enumerateStorageContentEvent.Search;
            var pagination = enumerateStorageContentEvent.Pagination;
            // The search term shapes the URL: a slash makes it a group path, otherwise it filters
            // the projects the user is a member of; see BuildProjectsBaseUrl.
            var baseUrl = BuildProjectsBaseUrl(gitLabCredentials.Domain, search);

            if (pagination is null)
            {
                // Unpaginated mode fetches the whole listing through the helper; a null result
                // signals a failed request and becomes a Failure response.
                List<GitLabProject>? projects =
                    await gitLabPaginationHelper.GetAllProjects(baseUrl, gitLabCredentials.AccessToken,
                        cancellationToken);

                if (projects is null)
                    return new EnumerateStorageContentRpcResponse
                    {
                        Result = RpcResponse.ResultType.Failure,
                        ResponseMessage =
                            "Failed to retrieve repositories. Please check your connection and try again."
                    };

                var repositories = GitLabRepositoryHelper.GitLabProjectsToRepositoriesDto(
                    projects, connectionName, logger);

                // With a search and no hits the result is still Success, only with a message
                // asking for different terms; without a search an empty list gets the ordinary
                // success message.
                if (search is not null && repositories.Count == 0)
                {
                    EnumerateStorageContentRpcResponse emptyResponse = new()
                    {
                        Result = RpcResponse.ResultType.Success,
                        ResponseMessage = "No repositories match your search criteria. Please try different search terms.",
                        Content = JsonObject.Create(JsonSerializer.SerializeToElement(new EnumerateGitLabRepositoriesResponse
                        {
                            Result = RpcResponse.ResultType.Success,
                            Repositories = []
                        }))
                    };

                    return emptyResponse;
                }

                return new EnumerateStorageContentRpcResponse
                {
                    Result = RpcResponse.ResultType.Success,
                    ResponseMessage = "GitLab repositories enumerated successfully",
                    Content = JsonObject.Create(JsonSerializer.SerializeToElement(new EnumerateGitLabRepositoriesResponse
                    {
                        Result = RpcResponse.ResultType.Success,
                        Repositories = repositories
                    }))
                };
            }
            else
            {
                var gitLabClient = gitLabClientFactory.CreateGitLabClient(gitLabCredentials);
                // A missing page size becomes 0, which leaves nothing to fetch from the regular
                // listing.
                var requestedItems = pagination.PageSize.GetValueOrDefault();
                // Prioritized repositories apply only when not searching. The event's own list is
                // preferred, and when it is null the storage's previously scanned repositories are
                // loaded. A search gets an empty list, so its results are purely search hits.
                var prioritizedRepositories = search is null
                    ? enumerateStorageContentEvent.PrioritizedRepositories ?? await repositoryHelper.GetScannedRepositories(storageId, cancellationToken)
                    : [];

                // Fills the page from prioritized repositories not yet shown. The returned list is
                // the same one with WasShown flags updated, so it replaces the local variable and
                // is later echoed back to the caller.
                ValidationResult<GitLabRepository> validationResult = GetValidatedScannedRepositories(gitLabClient,
                    prioritizedRepositories, requestedItems, connectionName);

                List<GitLabRepository> repositories = validationResult.Repositories;
                prioritizedRepositories = validationResult.PrioritizedRepositories;

                // Prioritized repositories count against the page size; whatever is left is filled
                // from the regular listing. Without a page size nothing is left, and the count
                // stays 0 rather than wrapping around.
                requestedItems -= (ushort)Math.Min(requestedItems, repositories.Count);

                // The page was filled entirely by prioritized repositories. A single-item probe
                // decides whether the next pagination is marked as final.
                if (requestedItems == 0)
                {
                    // The hash is computed after the flags were updated, so the next pagination
                    // reflects which prioritized repositories this page consumed.
                    var prioritizedRepositoriesHash = ObjectHashHelper.ComputeObjectHash(prioritizedRepositories);
                    // The next page starts the regular listing from its beginning (its cursor is
                    // null), so the probe asks for the listing's first project; with none added,
                    // the next pagination stays marked as final.
                    var lastRepo = repositories.Count > 0 ? MetadataHelper.GetRepoNativeId(repositories[^1].Id) : null;
                    Pagination? nextPagination = PaginationHelper.CreateNextPagination(pagination, prioritizedRepositoriesHash, null, true);

                    if (lastRepo != null)
                    {
                        // Page size 1 and a null cursor request just the first project of the
                        // listing.
                        var paginationUrl = gitLabPaginationHelper.CreatePaginationUrl(baseUrl, 1, null);
                        var probeProjects = await gitLabPaginationHelper.GetGitLabProjects(paginationUrl, gitLabCredentials.AccessToken, cancellationToken);

                        if (probeProjects is { Count: > 0 })
                        {
                            nextPagination = PaginationHelper.CreateNextPagination(pagination, prioritizedRepositoriesHash, null, false);
                        }
                    }

                    return new EnumerateStorageContentRpcResponse
                    {
                        Result = RpcResponse.ResultType.Success,
                        ResponseMessage = "GitLab repositories enumerated successfully",
                        Content = JsonObject.Create(JsonSerializer.SerializeToElement(new EnumerateGitLabRepositoriesResponse
                        {
                            Result = RpcResponse.ResultType.Success,
                            Repositories = repositories,
                            Pagination = nextPagination,
                            PrioritizedRepositories = prioritizedRepositories
                        }))
                    };
                }

                // Only the remaining count is passed on, and the list that already holds the
                // prioritized entries is appended to, so prioritized repositories come first in
                // the page.
                var paginationProps = new GitLabPaginationProps
                {
                    BaseUrl = baseUrl,
                    ConnectionName = connectionName,
                    NumberOfRequestedItems = requestedItems,
                    PrioritizedRepositories = prioritizedRepositories,
                    Pagination = pagination,
                    Cursor = pagination.Cursor
                };

                return await FetchPaginatedRepositories(gitLabCredentials, paginationProps, repositories, search, cancellationToken);
            }
        }
        catch (Exception e)
        {
            // The exception message is copied into the response text.
            logger.LogError(e, "Unexpected error occurred when enumerating GitLab repositories");
            return new EnumerateStorageContentRpcResponse
            {
                Result = RpcResponse.ResultType.Error,
                ResponseMessage =
                    $"Unexpected error occurred when enumerating GitLab repositories. Error: {e.Message}"
            };
        }
    }

    /// <summary>
    /// Example: "team/sub" is a group path, while "api" and whitespace-only input are not.
    /// </summary>
    private static bool IsGroupPath(string? search)
    {
        return !string.IsNullOrWhiteSpace(search) && search.Contains('/');
    }

    private static string BuildProjectsBaseUrl(string domain, string? search)
    {
        // Example: search "/team/sub/" trims to "team/sub" and escapes to "team%2Fsub", giving
        // {domain}api/v4/groups/team%2Fsub/projects?include_subgroups=true&search= with an empty
        // search term, so the group's and subgroups' projects are listed. Search "api" gives
        // {domain}api/v4/projects?membership=true&search=api. The domain is concatenated as is, so
        // it needs a trailing slash to form a valid path.
        return IsGroupPath(search)
            ? $"{domain}api/v4/groups/{Uri.EscapeDataString(search!.Trim('/'))}/projects?include_subgroups=true&search="
            : $"{domain}api/v4/projects?membership=true&search={Uri.EscapeDataString(search ?? string.Empty)}";
    }

    /// <summary>
    /// Pulls pages starting at the cursor until the remaining count is met or the listing runs out,
    /// appending converted projects to the list that already holds prioritized entries. It then
    /// returns them with a next pagination built from the last project id and whether the end was
    /// reached.
    /// </summary>
    private async Task<EnumerateStorageContentRpcResponse> FetchPaginatedRepositories(GitLabPersonalTokenCredentialsMessage gitLabCredentials,
        GitLabPaginationProps gitLabPaginationProps,
        List<GitLabRepository> gitLabRepositories,
        string? search = null,
        CancellationToken cancellationToken = default)
    {
        var numberOfRequestedItems = gitLabPaginationProps.NumberOfRequestedItems;
        var prioritizedRepositories = gitLabPaginationProps.PrioritizedRepositories;
        var pagination = gitLabPaginationProps.Pagination;
        var cursor = gitLabPaginationProps.Cursor;
        var baseUrl = gitLabPaginationProps.BaseUrl;
        var connectionName = gitLabPaginationProps.ConnectionName;
        var noMoreRepositories = false;

        while (numberOfRequestedItems > 0 && !noMoreRepositories)
        {
            // One item more than needed is requested, so a surplus shows there is more to come.
            // Example: with 5 still needed it asks for 6; getting 6 keeps the loop going and the
            // sixth is dropped below, while getting 4 ends the listing.
            var url = gitLabPaginationHelper.CreatePaginationUrl(baseUrl, numberOfRequestedItems + 1, cursor);

            List<GitLabProject>? projects =
                await gitLabPaginationHelper.GetGitLabProjects(url, gitLabCredentials.AccessToken, cancellationToken);

            if (projects is null)
                return new EnumerateStorageContentRpcResponse
                {
                    Result = RpcResponse.ResultType.Failure,
                    ResponseMessage =
                        "Failed to retrieve repositories. Please check your connection and try again."
                };

            // A result of exactly 100, GitLab's per-page maximum, is not taken as the end.
            // Example: with 150 needed, 151 is asked for and 100 come back; all 100 are kept and
            // the loop continues from the new cursor for the other 50.
            if (projects.Count <= numberOfRequestedItems && projects.Count != 100)
                noMoreRepositories = true;

            // An empty page has already set noMoreRepositories, so continue leaves the loop with
            // the cursor unchanged.
            if (projects.Count == 0) continue;

            if (!noMoreRepositories)
            {
                // Drops the surplus item before the cursor is taken, so it is neither counted now
                // nor skipped by the next request.
                projects = projects.Take(numberOfRequestedItems).ToList();
            }

            // The cursor is the id of the last project kept; the next request continues after it.
            cursor = projects[^1].Id.ToString();

            var repositories = projects
                .Select(project => new RepositoriesToValidate<GitLabProject>
                {
                    Repository = project,
                    Id = project.Id.ToString()
                })
                .ToList();

            // Fetched projects are checked against the prioritized list, and only the returned
            // ones are added and counted. If fewer come back than were fetched, the remaining
            // count stays above zero and the loop fetches again from the advanced cursor unless
            // the end was reached.
            ValidationResult<GitLabProject> result = RepositoryHelper.GetValidatedRepositories(
                prioritizedRepositories, repositories);

            gitLabRepositories.AddRange(GitLabRepositoryHelper.GitLabProjectsToRepositoriesDto(
                result.Repositories, connectionName, logger));
            prioritizedRepositories = result.PrioritizedRepositories;

            numberOfRequestedItems -= (ushort)result.Repositories.Count;
        }

        // A search has no prioritized entries, so an empty list here means nothing matched; this
        // response carries no pagination.
        if (search is not null && gitLabRepositories.Count == 0)
        {
            EnumerateStorageContentRpcResponse emptyResponse = new()
            {
                Result = RpcResponse.ResultType.Success,
                ResponseMessage = "No repositories match your search criteria. Please try different search terms.",
                Content = JsonObject.Create(JsonSerializer.SerializeToElement(new EnumerateGitLabRepositoriesResponse
                {
                    Result = RpcResponse.ResultType.Success,
                    Repositories = gitLabRepositories
                }))
            };

            return emptyResponse;
        }

        // The next pagination records the final cursor, the hash of the updated prioritized list
        // and whether the listing ended.
        return new EnumerateStorageContentRpcResponse
        {
            Result = RpcResponse.ResultType.Success,
            ResponseMessage = "GitLab repositories enumerated successfully",
            Content = JsonObject.Create(JsonSerializer.SerializeToElement(new EnumerateGitLabRepositoriesResponse
            {
                Result = RpcResponse.ResultType.Success,
                Repositories = gitLabRepositories,
                Pagination = PaginationHelper.CreateNextPagination(pagination,
                    ObjectHashHelper.ComputeObjectHash(prioritizedRepositories),
                    cursor,
                    noMoreRepositories),
                PrioritizedRepositories = prioritizedRepositories
            }))
        };
    }

    /// <summary>
    /// Looks up each not-yet-shown prioritized repository by numeric id through the SDK and
    /// converts it, stopping once the page count is used up. requestedItems is a local copy, so the
    /// caller recomputes its remainder from the returned list's size.
    /// </summary>
    private ValidationResult<GitLabRepository> GetValidatedScannedRepositories(
        NGitLab.IGitLabClient gitLabClient,
        List<PrioritizedRepositories> prioritizedRepositories,
        ushort requestedItems,
        string connectionName)
    {
        List<GitLabRepository> repositories = [];
        foreach (PrioritizedRepositories item in prioritizedRepositories)
        {
            if (!item.WasShown)
            {
                // Ids that do not parse as int are skipped and stay unshown.
                if (int.TryParse(item.RepositoryId, out var projectId))
                {
                    try
                    {
                        var sdkProject = gitLabClient.Projects.GetById(projectId, new NGitLab.Models.SingleProjectQuery());
                        var project = GitLabRepositoryHelper.SdkProjectToGitLabProjectDto(sdkProject);

                        repositories.Add(GitLabRepositoryHelper.GitLabProjectToRepositoryDto(project, connectionName, logger));
                        // Marking the item shown keeps the same repository from being returned
                        // again on a later page.
                        item.WasShown = true;
                        requestedItems--;
                    }
                    catch (Exception ex)
                    {
                        logger.LogWarning(ex, "Previously scanned repository with id {RepositoryId} is not accessible with the current connection credentials. Skipping.", projectId);
                        // Inaccessible repositories are also marked shown so later pages do not
                        // retry them, but they do not use up the page count.
                        item.WasShown = true;
                    }
                }

                // Stopping here leaves the remaining items with their flags unchanged, so a later
                // page picks them up.
                if (requestedItems == 0)
                    break;
            }
        }

        return new ValidationResult<GitLabRepository>
        {
            Repositories = repositories,
            PrioritizedRepositories = prioritizedRepositories
        };
    }
}
