/*
 * Lists a GitHub connection's repositories as an RPC response whose content is a serialized
 * repository list. Without pagination it makes one page request and returns that page as is. With
 * pagination, it first places previously scanned or event-supplied prioritized repositories on the
 * page. It then pages the platform by cursor until the requested size is filled or no pages
 * remain. The next pagination state, the remaining prioritized list and its hash go back to the
 * caller for the following request.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Logging;
using Mddso.Common.Events;
using Mddso.Common.Events.Discovery;
using Mddso.Common.Helpers;
using Mddso.Common.Models.Pagination;
using Mddso.Common.RpcResponses;
using Mddso.Common.Services.Interfaces.ServiceSpecific;
using Mddso.Common.Services.Interfaces.ServiceSpecific.Strategies;
using Jalridex.Mddso.SourceCode.Helpers.GitHub;
using Jalridex.Mddso.SourceCode.Factories.GitHub;
using Jalridex.Mddso.SourceCode.Models.GitHub;
using Octokit.GraphQL;

namespace Jalridex.Mddso.SourceCode.Handlers.GitHub;

internal class GitHubEnumerateStorageContentStrategy : IEnumerateStorageContentStrategy
{
    /// <summary>
    /// Supplies both the GraphQL connection used for paging and the separate client used to
    /// validate prioritized repositories.
    /// </summary>
    private readonly IGitHubClientFactory _gitHubClientFactory;
    private readonly IGitHubPaginationHelper _gitHubPaginationHelper;
    private readonly RepositoryHelper _repositoryHelper;
    private readonly ILogger<GitHubEnumerateStorageContentStrategy> _logger;

    public GitHubEnumerateStorageContentStrategy(
        IGitHubClientFactory gitHubClientFactory,
        IGitHubPaginationHelper gitHubPaginationHelper,
        RepositoryHelper repositoryHelper,
        ILogger<GitHubEnumerateStorageContentStrategy> logger)
    {
        _gitHubClientFactory = gitHubClientFactory;
        _gitHubPaginationHelper = gitHubPaginationHelper;
        _repositoryHelper = repositoryHelper;
        _logger = logger;
    }

    public async Task<EnumerateStorageContentRpcResponse> EnumerateStorageContent(
        StorageMessage storageMessage,
        EnumerateStorageContentEvent enumerateStorageContentEvent,
        CredentialsMessage? credentialMessage = null,
        CancellationToken cancellationToken = default)
    {
        // Cancellation is checked before credential handling or any platform call.
        cancellationToken.ThrowIfCancellationRequested();
        
        // The `as` cast gives null both for missing credentials and for a credentials type other
        // than GitHub, so both cases return Failure without throwing.
        var gitHubCredentialsMessage = credentialMessage as GitHubCredentialsMessage;
        if (gitHubCredentialsMessage is null)
        {
            _logger.LogError("Invalid credentials type for GitHub storage content enumeration");
            return new EnumerateStorageContentRpcResponse
            {
                Result = jalridex.mdss.eventbus.common.RpcResponse.ResultType.Failure,
                ResponseMessage = "Invalid credentials type for GitHub"
            };
        }

        // Any exception from the platform calls or helpers below is logged and returned as an
        // Error result, which is distinct from the Failure result used for bad credentials or an
        // unreadable page.
        try
        {
            var gitHubConnection = _gitHubClientFactory.CreateGitHubConnection(gitHubCredentialsMessage, cancellationToken);
            var pagination = enumerateStorageContentEvent.Pagination;
            var search = enumerateStorageContentEvent.Search;
            
            var gitHubConnectionName = storageMessage.Name;
            var storageId = storageMessage.Id;
            List<GitHubRepository>? gitHubRepositories;

            // Without pagination, one page is fetched with the helper's default size, prioritized
            // repositories are ignored, and no pagination state is returned.
            if (pagination is null)
            {
                var gitHubPage = await _gitHubPaginationHelper.GetGitHubPage(gitHubConnection, gitHubConnectionName, search, cancellationToken: cancellationToken);
                gitHubRepositories = gitHubPage.Repositories;
                
                // A null list means the page could not be read; an empty list is not treated as a
                // failure.
                if (gitHubRepositories is null)
                {
                    return new EnumerateStorageContentRpcResponse
                    {
                        Result = jalridex.mdss.eventbus.common.RpcResponse.ResultType.Failure,
                        ResponseMessage = "Failed to retrieve repositories. Please check your connection and try again."
                    };
                }

                // Only consider it a search if search string is not null
                else if (search is not null && gitHubRepositories.Count is 0)
                {
                    // An empty search result is still Success, and it carries an empty list so
                    // callers always get the same content shape.
                    var response = new EnumerateStorageContentRpcResponse
                    {
                        Result = jalridex.mdss.eventbus.common.RpcResponse.ResultType.Success,
                        ResponseMessage = "No repositories match your search criteria. Please try different search terms."
                    };
                    response.Content = JsonObject.Create(JsonSerializer.SerializeToElement(new EnumerateGitHubRepositoriesResponse
                    {
                        Result = jalridex.mdss.eventbus.common.RpcResponse.ResultType.Success,
                        Repositories = []
                    }));
                    return response;
                }
                else
                {
                    var response = new EnumerateStorageContentRpcResponse
                    {
                        Result = jalridex.mdss.eventbus.common.RpcResponse.ResultType.Success,
                        ResponseMessage = "GitHub repositories enumerated successfully"
                    };
                    response.Content = JsonObject.Create(JsonSerializer.SerializeToElement(new EnumerateGitHubRepositoriesResponse
                    {
                        Result = jalridex.mdss.eventbus.common.RpcResponse.ResultType.Success,
                        Repositories = gitHubRepositories
                    }));
                    return response;
                }
            }

            // A missing page size becomes 0. After the subtraction below it leads straight to the
            // no-fetch branch, so only prioritized repositories can appear.
            var numberOfItemsRequested = pagination.PageSize.GetValueOrDefault();
            // Prioritized repositories apply only to unfiltered listing; a search drops them so
            // results come purely from the platform query. Without a search, repositories supplied
            // by the event take precedence over those looked up as already scanned for this storage.
            var prioritizedRepositories = search is null
                ? enumerateStorageContentEvent.PrioritizedRepositories
                    ?? await _repositoryHelper.GetScannedRepositories(storageId, cancellationToken) : [];

            var gitHubClient = _gitHubClientFactory.CreateGitHubClient(gitHubCredentialsMessage, cancellationToken);
            // Returns the prioritized repositories that fit on this page and the list that
            // remains, limited by the requested count.
            var validatedScannedRepositories = await _gitHubPaginationHelper.GetValidatedScannedRepositories(
                gitHubClient,
                prioritizedRepositories,
                numberOfItemsRequested,
                gitHubConnectionName);
            
            gitHubRepositories = validatedScannedRepositories.Repositories;
            // The remaining list replaces the input list, so repositories already placed are not
            // offered again on later pages.
            prioritizedRepositories = validatedScannedRepositories.PrioritizedRepositories;
            // Scanned repositories already placed on this page count against the requested size;
            // when they fill it, or no size was given, the platform is not paged at all.
            numberOfItemsRequested -= (ushort)Math.Min(numberOfItemsRequested, gitHubRepositories.Count);

            if (numberOfItemsRequested is 0)
            {
                // The hash describes the remaining prioritized list that is returned alongside it,
                // not the whole original list.
                var prioritizedRepositoriesHash = ObjectHashHelper.ComputeObjectHash(prioritizedRepositories);
                // No cursor is passed on this path, so the pagination state is built from the
                // incoming pagination, the hash and this last-page check alone.
                var isLastPage = await _gitHubPaginationHelper.IsLastPage(gitHubConnection, gitHubRepositories.Count, cancellationToken);
                var newPagination = PaginationHelper.CreateNextPagination(pagination, prioritizedRepositoriesHash, isLastPage: isLastPage);
                var response = new EnumerateStorageContentRpcResponse
                {
                    Result = jalridex.mdss.eventbus.common.RpcResponse.ResultType.Success,
                    ResponseMessage = "GitHub repositories enumerated successfully"
                };
                response.Content = JsonObject.Create(JsonSerializer.SerializeToElement(new EnumerateGitHubRepositoriesResponse
                {
                    Result = jalridex.mdss.eventbus.common.RpcResponse.ResultType.Success,
                    Repositories = gitHubRepositories,
                    Pagination = newPagination,
                    PrioritizedRepositories = prioritizedRepositories
                }));
                return response;
            }
            else
            {
                // The cursor comes from the incoming pagination, so platform paging resumes where
                // the previous response stopped.
                var paginationProps = new PaginationProps
                {
                    ConnectionName = gitHubConnectionName,
                    NumberOfRequestedItems = numberOfItemsRequested,
                    Pagination = pagination,
                    PrioritizedRepositories = prioritizedRepositories,
                    Cursor = pagination.Cursor
                };
                return await FetchPaginatedRepositories(
                    gitHubConnection,
                    paginationProps,
                    gitHubRepositories,
                    search,
                    cancellationToken);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Unexpected error occurred when enumerating GitHub repositories");
            return new EnumerateStorageContentRpcResponse
            {
                Result = jalridex.mdss.eventbus.common.RpcResponse.ResultType.Error,
                ResponseMessage =
                    $"Unexpected error occurred when enumerating GitHub repositories. Error: {ex.Message}"
            };
        }
    }

    #region private methods

    /// <summary>
    /// Pulls platform pages after the cursor and appends the accepted repositories to the list it
    /// is given, which already holds the scanned ones. It builds the final response, including the
    /// next pagination with the last cursor reached.
    /// </summary>
    private async Task<EnumerateStorageContentRpcResponse> FetchPaginatedRepositories(
        Connection gitHubConnection,
        PaginationProps paginationProps,
        List<GitHubRepository> gitHubRepositories,
        string? search = null,
        CancellationToken cancellationToken = default)
    {
        var numberOfItemsRequested = paginationProps.NumberOfRequestedItems;
        var prioritizedRepositories = paginationProps.PrioritizedRepositories;
        var pagination = paginationProps.Pagination;
        var cursor = paginationProps.Cursor;
        var gitHubConnectionName = paginationProps.ConnectionName;
        bool isLastPage = false;
        // The loop stops once enough accepted repositories are collected or the platform reports
        // no next page.
        while (numberOfItemsRequested > 0 && !isLastPage)
        {
            // Each request asks only for the number still missing, so it shrinks as pages fill the
            // result.
            var gitHubPage = await _gitHubPaginationHelper.GetGitHubPage(
                gitHubConnection,
                gitHubConnectionName, 
                search, 
                numberOfItemsRequested, 
                cursor, 
                cancellationToken);

            var repositories = gitHubPage.Repositories;

            // A null page aborts the whole response, and any repositories gathered so far, scanned
            // ones included, are dropped.
            if (repositories is null)
            {
                return new EnumerateStorageContentRpcResponse
                {
                    Result = jalridex.mdss.eventbus.common.RpcResponse.ResultType.Failure,
                    ResponseMessage = "Failed to retrieve repositories. Please check your connection and try again."
                };
            }

            // The flag is set from every page, including an empty one, so an empty final page
            // still ends the loop.
            isLastPage = !gitHubPage.HasNextPage;
            if (repositories.Count != 0)
            {
                // The cursor advances only for a non-empty page, and the end cursor is
                // dereferenced as non-null.
                cursor = gitHubPage.EndCursor!;

                // Each repository is paired with a native id derived from its platform id, so it
                // can be matched against the prioritized list.
                var repositoriesToValidate = repositories.Select(repository => new RepositoriesToValidate<GitHubRepository>
                {
                    Repository = repository,
                    Id = MetadataHelper.GetRepoNativeId(repository.Id!)!
                }).ToList();

                // Checks the fetched repositories against the remaining prioritized list. The
                // accepted ones and the updated prioritized list both carry forward to the next
                // iteration.
                var validationResult = RepositoryHelper.GetValidatedRepositories(
                    prioritizedRepositories,
                    repositoriesToValidate);

                gitHubRepositories.AddRange(validationResult.Repositories);
                prioritizedRepositories = validationResult.PrioritizedRepositories;
                // Only accepted repositories reduce the count. For example, if 6 are requested and
                // 2 of 6 fetched are rejected, 4 are added and the next request asks for 2 from
                // the new cursor.
                numberOfItemsRequested -= (ushort)validationResult.Repositories.Count;
            }
        }
        
        // Only consider it a search if search string is not null
        if (search is not null && gitHubRepositories.Count is 0)
        {
            var response = new EnumerateStorageContentRpcResponse
            {
                Result = jalridex.mdss.eventbus.common.RpcResponse.ResultType.Success,
                ResponseMessage = "No repositories match your search criteria. Please try different search terms."
            };
            response.Content = JsonObject.Create(JsonSerializer.SerializeToElement(new EnumerateGitHubRepositoriesResponse
            {
                Result = jalridex.mdss.eventbus.common.RpcResponse.ResultType.Success,
                Repositories = gitHubRepositories
            }));
            return response;
        }
        
        var responseSuccess = new EnumerateStorageContentRpcResponse
        {
            Result = jalridex.mdss.eventbus.common.RpcResponse.ResultType.Success,
            ResponseMessage = "GitHub repositories enumerated successfully"
        };
        // The next pagination records the hash of the remaining prioritized list, the last cursor
        // reached and whether the platform has more pages.
        responseSuccess.Content = JsonObject.Create(JsonSerializer.SerializeToElement(new EnumerateGitHubRepositoriesResponse
        {
            Result = jalridex.mdss.eventbus.common.RpcResponse.ResultType.Success,
            Repositories = gitHubRepositories,
            Pagination = PaginationHelper.CreateNextPagination(pagination, ObjectHashHelper.ComputeObjectHash(prioritizedRepositories), cursor, isLastPage),
            PrioritizedRepositories = prioritizedRepositories
        }));
        return responseSuccess;
    }

    #endregion private methods
}
