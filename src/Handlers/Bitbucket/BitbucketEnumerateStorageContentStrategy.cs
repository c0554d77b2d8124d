/*
 * Lists the Bitbucket repositories of a storage for an enumeration event and returns them as JSON
 * inside an RPC response. Without pagination, one page is fetched from Bitbucket and returned as
 * it is. With pagination, the requested page size is filled first from already scanned
 * (prioritized) repositories, which are checked against Bitbucket. Only if slots remain does
 * FetchPaginatedRepositories page through Bitbucket from the incoming cursor. The response carries
 * the remaining prioritized list, a hash of it and the next pagination, so a later event can
 * supply that list back instead of loading it again.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Logging;
using Mddso.Common.Events;
using Mddso.Common.Events.Discovery;
using Mddso.Common.Extensions;
using Mddso.Common.Helpers;
using Mddso.Common.Logging;
using Mddso.Common.Models.Pagination;
using Mddso.Common.RpcResponses;
using Mddso.Common.Services.Interfaces.ServiceSpecific;
using Mddso.Common.Services.Interfaces.ServiceSpecific.Strategies;
using Jalridex.Mddso.SourceCode.Factories.Bitbucket;
using Jalridex.Mddso.SourceCode.Helpers.Bitbucket;
using Jalridex.Mddso.SourceCode.Models.Bitbucket;
using Jalridex.Mddso.SourceCode.Models.Bitbucket.Client;
using jalridex.mdss.eventbus.common;

namespace Jalridex.Mddso.SourceCode.Handlers.Bitbucket;

/// <summary>
/// Keeps no per-request state: each call builds its own Bitbucket client and pagination helper from
/// the injected factories.
/// </summary>
internal class BitbucketEnumerateStorageContentStrategy : IEnumerateStorageContentStrategy
{
    private readonly IBitbucketClientFactory _bitbucketClientFactory;
    private readonly RepositoryHelper _repositoryHelper;
    /// <summary>
    /// Kept so each BitbucketPaginationHelper can create its own logger, in addition to this
    /// class's logger.
    /// </summary>
    private readonly ILoggerFactory _loggerFactory;
    private readonly ILogger<BitbucketEnumerateStorageContentStrategy> _logger;

    public BitbucketEnumerateStorageContentStrategy(IBitbucketClientFactory bitbucketClientFactory,
        RepositoryHelper repositoryHelper,
        ILoggerFactory loggerFactory)
    {
        _bitbucketClientFactory = bitbucketClientFactory;
        _repositoryHelper = repositoryHelper;
        _loggerFactory = loggerFactory;
        _logger = _loggerFactory.CreateLogger<BitbucketEnumerateStorageContentStrategy>();
    }

    /// <summary>
    /// Returns Error for a wrong credential type or a failed page fetch, and Failure for any
    /// exception; a search with no hits still counts as Success.
    /// </summary>
    public async Task<EnumerateStorageContentRpcResponse> EnumerateStorageContent(StorageMessage storageMessage, EnumerateStorageContentEvent enumerateStorageContentEvent, CredentialsMessage? credentialMessage = null, CancellationToken cancellationToken = default)
    {
        // Checked before any client is built, so a request that is already cancelled does no
        // network work.
        cancellationToken.ThrowIfCancellationRequested();
        // The pattern test is also true for a null credential, so a missing credential gets the
        // same Error response and no exception.
        if (credentialMessage is not BitbucketCredentialsMessage bitbucketCredentialsMessage)
        {
            _logger.LogError("Invalid credentials type for Bitbucket storage content enumeration");
            return new EnumerateStorageContentRpcResponse()
            {
                Result = RpcResponse.ResultType.Error,
                ResponseMessage = "Invalid credentials type for Bitbucket"
            };
        }

        try
        {
            // Create the Bitbucket client
            var client = _bitbucketClientFactory.CreateBitbucketClient(bitbucketCredentialsMessage, "MDSecureSupplyChain");
            // Every fetch, validation and DTO conversion below goes through this helper, which
            // wraps the client created for this call.
            var bitbucketPaginationHelper = new BitbucketPaginationHelper(client, _loggerFactory);

            // Get the data from storage message and event
            var storageId = storageMessage.Id;
            var search = enumerateStorageContentEvent.Search;
            var pagination = enumerateStorageContentEvent.Pagination;
            // Unpaginated request: a single fetch with only the search term, with no
            // prioritization, and the response has no Pagination.
            if (pagination is null)
            {
                var bitbucketClientPage = await bitbucketPaginationHelper.GetBitbucketClientPage(search: search, cancellationToken: cancellationToken);
                // The helper signals a failed fetch with null rather than an exception, so it is
                // turned into an Error response here.
                if (bitbucketClientPage is null)
                {
                    return new EnumerateStorageContentRpcResponse()
                    {
                        Result = RpcResponse.ResultType.Error,
                        ResponseMessage = "Failed to retrieve repositories. Please check your connection and try again."
                    };
                }

                // A null repository list is treated as empty, so the count check below cannot
                // throw.
                var repositories = bitbucketClientPage.Repositories ?? [];
                // If user searched and no repos found
                if (search is not null && repositories.Count == 0)
                {
                    return new EnumerateStorageContentRpcResponse()
                    {
                        Result = RpcResponse.ResultType.Success,
                        ResponseMessage = "No repositories match your search criteria. Please try different search terms.",
                        Content = JsonObject.Create(JsonSerializer.SerializeToElement(new EnumerateBitbucketRepositoriesResponse
                        {
                            Result = RpcResponse.ResultType.Success,
                            Repositories = []
                        }))
                    };
                }

                return new EnumerateStorageContentRpcResponse()
                {
                    Result = RpcResponse.ResultType.Success,
                    ResponseMessage = "Bitbucket repositories enumerated successfully",
                    Content = JsonObject.Create(JsonSerializer.SerializeToElement(new EnumerateBitbucketRepositoriesResponse
                    {
                        Result = RpcResponse.ResultType.Success,
                        Repositories = bitbucketPaginationHelper.BitbucketRepositoriesToDto(repositories)
                    }))
                };
            }
            // A missing PageSize becomes 0. The cast to ushort keeps only the low 16 bits, so a
            // PageSize of 70000 becomes 4464.
            var numberOfRequestedItems = (ushort)(pagination.PageSize ?? 0);

            // A search skips prioritization entirely. Otherwise the list sent back in the event is
            // reused, and the scanned repositories are loaded only when the event has none.
            var scannedRepositories = search is not null
                ? []
                : enumerateStorageContentEvent.PrioritizedRepositories ??
                  await _repositoryHelper.GetScannedRepositories(storageId, cancellationToken, true);

            // The helper checks up to numberOfRequestedItems prioritized repositories against
            // Bitbucket under the content filter. It returns those it found together with the
            // prioritized list that remains.
            var validatedScannedRepositories = await bitbucketPaginationHelper.GetValidatedScannedRepositories(
                scannedRepositories,
                numberOfRequestedItems,
                pagination.ContentFilter,
                cancellationToken);
            var repositoriesList = validatedScannedRepositories.Repositories;
            // From here on the remaining list replaces the input; it is what gets hashed and
            // returned to the caller.
            scannedRepositories = validatedScannedRepositories.PrioritizedRepositories;

            // Slots left for fresh Bitbucket results; for example, a PageSize of 20 with 8
            // validated repositories leaves 12.
            numberOfRequestedItems -= (ushort)repositoriesList.Count;

            // The page was filled entirely from prioritized repositories, so the only Bitbucket
            // call left is the last-page check.
            if (numberOfRequestedItems == 0)
            {
                // The hash of the remaining prioritized list goes into the next pagination
                // alongside the list itself.
                var objectHash = ObjectHashHelper.ComputeObjectHash(scannedRepositories);
                var currentOffset = PaginationHelper.ConvertCursorToOffset(pagination.Cursor);
                // For example, if the cursor converts to offset 40 and 20 repositories were
                // returned, the last-page check is made at offset 60.
                var nextOffset = currentOffset + repositoriesList.Count;

                // Whether Bitbucket has anything beyond nextOffset under the same content filter
                // decides if the pagination is marked as the last page.
                var isLastPage = await bitbucketPaginationHelper.IsLastPage(nextOffset, pagination.ContentFilter,
                    cancellationToken);
                var nextPagination = PaginationHelper.CreateNextPagination(pagination, objectHash, isLastPage: isLastPage);

                return new EnumerateStorageContentRpcResponse()
                {
                    Result = RpcResponse.ResultType.Success,
                    ResponseMessage = "Bitbucket repositories enumerated successfully",
                    Content =
                        JsonObject.Create(JsonSerializer.SerializeToElement(new EnumerateBitbucketRepositoriesResponse
                        {
                            Result = RpcResponse.ResultType.Success,
                            Repositories = bitbucketPaginationHelper.BitbucketRepositoriesToDto(repositoriesList),
                            Pagination = nextPagination,
                            PrioritizedRepositories = scannedRepositories
                        }))
                };
            }

            // new or modified repositories
            var paginationProps = new PaginationProps
            {
                NumberOfRequestedItems = numberOfRequestedItems,
                PrioritizedRepositories = scannedRepositories,
                Pagination = pagination,
                Cursor = pagination.Cursor
            };
            // The repositories already validated are passed in as the list to extend, so
            // prioritized repositories stay ahead of the fresh ones in the result.
            return await FetchPaginatedRepositories(bitbucketPaginationHelper, paginationProps, repositoriesList, search, cancellationToken);
        }
        catch (Exception ex)
        {
            // Any exception, including cancellation after the first check, ends up here as a
            // Failure whose message includes the exception text.
            _logger.LogError(ex, "Unexpected error occurred when enumerating Bitbucket repositories");
            return new EnumerateStorageContentRpcResponse()
            {
                Result = RpcResponse.ResultType.Failure,
                ResponseMessage = $"Unexpected error occurred when enumerating Bitbucket repositories. Error: {ex.Message}"
            };
        }
    }

    /// <summary>
    /// Pages through Bitbucket from the cursor until the remaining count is filled or Bitbucket
    /// reports its last page. It appends validated repositories to bitbucketClientRepositories,
    /// which belongs to the caller and is changed in place. The result returns the accumulated list
    /// with a cursor that points past the last page read.
    /// </summary>
    private static async Task<EnumerateStorageContentRpcResponse> FetchPaginatedRepositories(BitbucketPaginationHelper bitbucketPaginationHelper, PaginationProps paginationProps, List<BitbucketClientRepository> bitbucketClientRepositories, string? search = null, CancellationToken cancellationToken = default)
    {
        var numberOfRequestedItems = paginationProps.NumberOfRequestedItems;
        var prioritizedRepositories = paginationProps.PrioritizedRepositories;
        var pagination = paginationProps.Pagination;
        var currentOffset = PaginationHelper.ConvertCursorToOffset(paginationProps.Cursor);
        // The null-conditional access lets a null pagination through, in which case no content
        // filter is applied.
        var contentFilter = pagination?.ContentFilter;

        var isLastPage = false;
        // A page whose repositories all fail validation still advances the offset, so the loop
        // moves on to the next page rather than stopping.
        while (numberOfRequestedItems > 0 && !isLastPage)
        {
            // Create and send the pagination query parameters for Bitbucket
            var pageBasedPagination = bitbucketPaginationHelper.GetPageBasedPagination(currentOffset, numberOfRequestedItems);
            var bitbucketClientPage = await bitbucketPaginationHelper.GetBitbucketClientPage(pageBasedPagination, contentFilter, search, cancellationToken);
            // A failed fetch aborts the whole call with Error and discards the repositories
            // gathered on earlier pages.
            if (bitbucketClientPage is null)
            {
                return new EnumerateStorageContentRpcResponse()
                {
                    Result = RpcResponse.ResultType.Error,
                    ResponseMessage = "Failed to retrieve repositories. Please check your connection and try again."
                };
            }

            var repositories = bitbucketClientPage.Repositories ?? [];
            isLastPage = bitbucketClientPage.IsLastPage;

            if (repositories.Count > 0)
            {
                // The cursor Bitbucket supplies takes precedence; without one the offset moves by
                // the page size, for example 60 plus 15 repositories gives 75.
                var nextCursor = bitbucketClientPage.NextCursor ?? currentOffset + repositories.Count;
                currentOffset = nextCursor;

                // Each repository is paired with its Id after DecodeFromBase64, the form that
                // GetValidatedRepositories matches against the prioritized list.
                var repositoriesToValidate = repositories
                    .Select(repository => new RepositoriesToValidate<BitbucketClientRepository>
                    {
                        Repository = repository,
                        Id = repository.Id.DecodeFromBase64()
                    })
                    .ToList();

                // Process the repositories from the storage
                var processedRepositories = RepositoryHelper.GetValidatedRepositories(prioritizedRepositories, repositoriesToValidate);
                // Accepted repositories are added after those already collected, keeping page
                // order.
                bitbucketClientRepositories.AddRange(processedRepositories.Repositories);
                // Reassigned each round so that the hash and the returned list show what is still
                // unmatched after this page.
                prioritizedRepositories = processedRepositories.PrioritizedRepositories;

                // Update remaining items count
                numberOfRequestedItems -= (ushort)processedRepositories.Repositories.Count;
            }
        }

        // If user searched and no repos found
        if (search is not null && bitbucketClientRepositories.Count == 0)
        {
            // A search with no hits returns an empty list and no pagination, so there is no cursor
            // for another page.
            return new EnumerateStorageContentRpcResponse()
            {
                Result = RpcResponse.ResultType.Success,
                ResponseMessage = "No repositories match your search criteria. Please try different search terms.",
                Content = JsonObject.Create(JsonSerializer.SerializeToElement(new EnumerateBitbucketRepositoriesResponse
                {
                    Result = RpcResponse.ResultType.Success,
                    Repositories = []
                }))
            };
        }

        // Create a new pagination object if there are more items to fetch
        var nextPagination = PaginationHelper.CreateNextPagination(pagination, ObjectHashHelper.ComputeObjectHash(prioritizedRepositories),
            currentOffset.ToString(), isLastPage);

        // The next pagination carries the offset after the last page read as its cursor, plus the
        // hash of the remaining prioritized list and the last-page flag.
        return new EnumerateStorageContentRpcResponse()
        {
            Result = RpcResponse.ResultType.Success,
            ResponseMessage = "Bitbucket repositories enumerated successfully",
            Content = JsonObject.Create(JsonSerializer.SerializeToElement(new EnumerateBitbucketRepositoriesResponse
            {
                Result = RpcResponse.ResultType.Success,
                Repositories = bitbucketPaginationHelper.BitbucketRepositoriesToDto(bitbucketClientRepositories),
                Pagination = nextPagination,
                PrioritizedRepositories = prioritizedRepositories
            }))
        };
    }
}
