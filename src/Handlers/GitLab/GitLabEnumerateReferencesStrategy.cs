/*
 * Lists a GitLab repository's branch names for a reference-enumeration request, authenticating
 * with a personal access token. EnumerateReferences creates a client, reads the project's default
 * branch and loads every branch, treating an empty branch list as an error. Without pagination it
 * filters the loaded branches locally; with pagination it asks the pagination helper for one page
 * and uses the loaded list only for counts. Both success paths go through BuildReferenceResponse,
 * GitLabHandlerException propagates unchanged, and any other exception becomes an error response.
 */
using Microsoft.Extensions.Logging;
using Mddso.Common.Events;
using Mddso.Common.Mediator.Integrations.Discovery.EnumerateReferences;
using Mddso.Common.Models.Pagination;
using Mddso.Common.RpcResponses;
using Mddso.Common.Helpers;
using Mddso.Common.Helpers.SourceCode;
using Mddso.Common.Services.Interfaces.ServiceSpecific;
using Mddso.Common.Services.Interfaces.ServiceSpecific.Strategies;
using Jalridex.Mddso.SourceCode.Exceptions.GitLab;
using Jalridex.Mddso.SourceCode.Factories.GitLab;
using Jalridex.Mddso.SourceCode.Helpers.GitLab;
using Jalridex.Mddso.SourceCode.Models.GitLab;
using NGitLab.Models;
using jalridex.mdss.eventbus.common;

namespace Jalridex.Mddso.SourceCode.Handlers.GitLab;

internal class GitLabEnumerateReferencesStrategy : IEnumerateReferencesStrategy
{
    private readonly IGitLabClientFactory _gitLabClientFactory;
    private readonly IGitLabPaginationHelper _gitLabPaginationHelper;
    private readonly ILogger<GitLabEnumerateReferencesStrategy> _logger;

    public GitLabEnumerateReferencesStrategy(IGitLabClientFactory gitLabClientFactory,
                                             IGitLabPaginationHelper gitLabPaginationHelper,
                                             ILogger<GitLabEnumerateReferencesStrategy> logger)
    {
        _gitLabClientFactory = gitLabClientFactory;
        _gitLabPaginationHelper = gitLabPaginationHelper;
        _logger = logger;
    }

    public async Task<EnumerateRepositoryReferenceResponse> EnumerateReferences(EnumerateRepositositoryReferencesQueryRequest request,
                                                                                CredentialsMessage? credentials,
                                                                                CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();

        EnumerateRepositoryReferencesEvent enumerateBranchesEvent = request.EnumerateRepositoryReferencesEvent;

        // Only the personal-token credential type is accepted; null or any other credential type
        // returns an error response before any GitLab call is made.
        if (credentials is not GitLabPersonalTokenCredentialsMessage gitLabPersonalTokenCredentials)
        {
            _logger.LogError("{ErrorMessage}", "Failed to parse the provided credentials. Please verify the credentials format is correct.");
            return new EnumerateRepositoryReferenceResponse
            {
                Result = RpcResponse.ResultType.Error,
                ResponseMessage = "Failed to parse the provided credentials. Please verify the credentials format is correct."
            };
        }

        try
        {
            var gitLabClient = _gitLabClientFactory.CreateGitLabClient(gitLabPersonalTokenCredentials);
            string repositoryId = MetadataHelper.GetRepoNativeId(enumerateBranchesEvent.RepositoryId);

            // int.Parse throws on a non-numeric id; that lands in the general catch below and is
            // reported with the unexpected-error message.
            var project = await gitLabClient.Projects.GetByIdAsync(int.Parse(repositoryId), new SingleProjectQuery(), cancellationToken);
            string defaultRef = project.DefaultBranch;

            // All branches are loaded here whether or not a page is requested, because this list
            // drives the empty check, the default-reference resolution and the totals below.
            var branches = gitLabClient
                .GetRepository(repositoryId)
                .Branches
                .All
                .ToList();

            int totalNumberOfBranches = branches.Count;

            if (totalNumberOfBranches == 0)
            {
                _logger.LogError("No branches found for repository Id: {RepositoryId}", repositoryId);

                return new EnumerateRepositoryReferenceResponse
                {
                    Result = RpcResponse.ResultType.Error,
                    ResponseMessage = $"No branches found for repository Id: {repositoryId}"
                };
            }

            Pagination? pagination = enumerateBranchesEvent.Pagination;
            string search = enumerateBranchesEvent.Search;
            bool isSearching = !string.IsNullOrWhiteSpace(search);

            // The default reference is computed from the project's default branch and the loaded
            // names before the paging split, so both paths report the same value.
            string defaultReference = SourceCodeDefaultReferenceHelper.Resolve(
                defaultRef,
                branches.Select(b => b.Name));

            // Without pagination every matching name is returned and the total is their count; for
            // example, branches main, feature-x and Fix-y with search "f" give feature-x and Fix-y
            // with a total of 2, because the match ignores case.
            if (pagination is null)
            {
                var allNames = branches
                    .Where(branch => !isSearching || MatchesSearch(branch.Name, search))
                    .Select(branch => branch.Name)
                    .ToList();
                return BuildReferenceResponse(allNames, (uint)allNames.Count, isSearching, defaultReference);
            }

            // The page request gets the domain and token directly rather than the client, and gets
            // the search text so the helper can filter the page.
            var result = await _gitLabPaginationHelper.GetBranchesPage(
                gitLabPersonalTokenCredentials.Domain,
                repositoryId,
                gitLabPersonalTokenCredentials.AccessToken,
                search,
                pagination,
                cancellationToken);

            // A null page from the helper is reported as a generic failure, with no exception
            // involved.
            if (result is null)
            {
                return new EnumerateRepositoryReferenceResponse
                {
                    Result = RpcResponse.ResultType.Error,
                    ResponseMessage = "Failed to enumerate branches!"
                };
            }

            // When searching, the helper's Total is preferred, and if it is null the matching
            // loaded branches are counted locally. Otherwise the total is the full branch count,
            // not the page size, so 40 branches served in pages of 10 still report 40.
            uint totalCount = isSearching
                ? result.Total ?? (uint)branches.Count(branch => MatchesSearch(branch.Name, search))
                : (uint)totalNumberOfBranches;

            return BuildReferenceResponse(result.BranchNames, totalCount, isSearching, defaultReference);
        }
        catch (GitLabHandlerException)
        {
            // Handler-specific exceptions are rethrown so the caller sees them, instead of the
            // general catch turning them into error responses.
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Unexpected error occurred when trying to enumerate GitLab branches");

            return new EnumerateRepositoryReferenceResponse
            {
                Result = RpcResponse.ResultType.Error,
                ResponseMessage = $"Unexpected error occurred when trying to enumerate GitLab branches. Error: {ex.Message}"
            };
        }
    }

    /// <summary>
    /// Ordinal, case-insensitive substring match. An empty search would match every name, but
    /// callers only filter when the search text is not blank.
    /// </summary>
    private static bool MatchesSearch(string name, string search) =>
        name.Contains(search, StringComparison.OrdinalIgnoreCase);

    private static EnumerateRepositoryReferenceResponse BuildReferenceResponse(
        IEnumerable<string> references,
        uint total,
        bool isSearching,
        string? defaultReference)
    {
        // The no-match message is set only for a search with a zero total; an empty unfiltered
        // page keeps a null message while still reporting success.
        return new EnumerateRepositoryReferenceResponse
        {
            Result = RpcResponse.ResultType.Success,
            References = [.. references],
            TotalReferences = total,
            DefaultReference = defaultReference,
            ResponseMessage = isSearching && total == 0
                ? "No references match your search criteria. Please try different search terms."
                : null
        };
    }
}
