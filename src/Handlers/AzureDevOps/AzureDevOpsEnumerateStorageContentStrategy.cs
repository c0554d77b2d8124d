/*
 * Answers an RPC request to list the repositories of an Azure DevOps connection, using the
 * caller's Azure DevOps credentials. The request's search term and optional pagination control
 * what comes back. EnumerateStorageContent fetches every repository through the pagination helper
 * and applies the search. Without pagination or a content filter, it returns the whole filtered
 * list at once. Otherwise HandlePaginatedRequest fills the page first with validated prioritized
 * repositories, then FetchRemainingRepositoriesWithPagination tops it up from the filtered list at
 * the cursor offset. The response also carries the next pagination state and the updated
 * prioritized list for the next request.
 */
using Microsoft.Extensions.Logging;
using Mddso.Common.Events.Discovery;
using Mddso.Common.Models.Pagination;
using Mddso.Common.Events;
using Mddso.Common.Helpers;
using Mddso.Common.RpcResponses;
using Mddso.Common.Services.Interfaces.ServiceSpecific;
using Mddso.Common.Services.Interfaces.ServiceSpecific.Strategies;
using Jalridex.Mddso.SourceCode.Factories.AzureDevOps;
using Jalridex.Mddso.SourceCode.Helpers.AzureDevOps;
using Jalridex.Mddso.SourceCode.Clients.AzureDevOps;
using Jalridex.Mddso.SourceCode.Models.AzureDevOps;
using jalridex.mdss.eventbus.common;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Jalridex.Mddso.SourceCode.Handlers.AzureDevOps
{
    /// <summary>
    /// Main handler for Azure DevOps repository enumeration via RPC system
    /// </summary>
    internal class AzureDevOpsEnumerateStorageContentStrategy : IEnumerateStorageContentStrategy
    {
        /// <summary>
        /// Collaborators injected by the constructor. The factory builds a client per request. The
        /// pagination helper fetches, searches and validates repositories. The repository helper
        /// loads the scanned repositories for a connection when the request names none.
        /// </summary>
        private readonly IAzureDevOpsClientFactory _azureDevOpsClientFactory;
        private readonly IAzureDevOpsPaginationHelper _paginationHelper;
        private readonly RepositoryHelper _repositoryHelper;
        private readonly ILogger<AzureDevOpsEnumerateStorageContentStrategy> _logger;

        public AzureDevOpsEnumerateStorageContentStrategy(
            IAzureDevOpsClientFactory azureDevOpsClientFactory,
            IAzureDevOpsPaginationHelper paginationHelper,
            RepositoryHelper repositoryHelper,
            ILogger<AzureDevOpsEnumerateStorageContentStrategy> logger)
        {
            _azureDevOpsClientFactory = azureDevOpsClientFactory;
            _paginationHelper = paginationHelper;
            _repositoryHelper = repositoryHelper;
            _logger = logger;
        }

        /// <summary>
        /// Always returns a response rather than throwing, except on cancellation before work
        /// starts. Failures, empty fetches and invalid credentials are all reported as Error
        /// results, and every successful path serializes an
        /// EnumerateAzureDevOpsRepositoriesResponse into Content.
        /// </summary>
        public async Task<EnumerateStorageContentRpcResponse> EnumerateStorageContent(
            StorageMessage storageMessage,
            EnumerateStorageContentEvent enumerateStorageContentEvent,
            CredentialsMessage? credentialMessage = null,
            CancellationToken cancellationToken = default)
        {
            // A token that is already cancelled throws here, outside the try block, so this one
            // case reaches the caller as an exception instead of an Error response.
            cancellationToken.ThrowIfCancellationRequested();

            // Only Azure DevOps credentials are accepted. A null or different credentials type
            // returns Error before any client is created.
            var azureDevOpsCredentials = credentialMessage as AzureDevOpsCredentialsMessage;
            if (azureDevOpsCredentials == null)
            {
                _logger.LogError("Invalid credentials type for Azure DevOps storage content enumeration");
                return new EnumerateStorageContentRpcResponse
                {
                    Result = RpcResponse.ResultType.Error,
                    ResponseMessage = "Invalid credentials type for Azure DevOps"
                };
            }

            try
            {
                // Extract parameters
                var connectionName = storageMessage.Name;
                // The connection name scopes the repository fetch. The id is used only on the
                // paginated path, to load scanned repositories when the request supplies no
                // prioritized list.
                var connectionId = storageMessage.Id;
                // The search term goes to GetSearchRepositories. On the non-paginated path, a
                // non-null term also decides which message is used when nothing matches.
                var searchTerm = enumerateStorageContentEvent.Search;
                // Whether pagination is present, and whether it has a content filter, decides
                // between the single-response path and the paginated path below.
                var pagination = enumerateStorageContentEvent.Pagination;

                // Create Azure DevOps client
                var azureDevOpsClient = _azureDevOpsClientFactory.CreateClient(azureDevOpsCredentials, cancellationToken);

                // Fetch all repositories
                var contentFilter = pagination?.ContentFilter;
                // The content filter comes from the pagination when one is sent and is passed on
                // to the fetch. The result is the full list that later steps search and page
                // through.
                var allRepositories = await _paginationHelper.GetRepositories(azureDevOpsClient, connectionName!, contentFilter!, cancellationToken);

                // An empty result is reported as Error, the same as a failed fetch, so a
                // connection with no repositories never reaches search or pagination.
                if (allRepositories == null || allRepositories.Count == 0)
                {
                    return new EnumerateStorageContentRpcResponse
                    {
                        Result = RpcResponse.ResultType.Error,
                        ResponseMessage = "Failed to retrieve repositories. Please check your connection and try again.",
                        Content = JsonObject.Create(JsonSerializer.SerializeToElement(new EnumerateAzureDevOpsRepositoriesResponse
                        {
                            Result = RpcResponse.ResultType.Error,
                            Repositories = Array.Empty<AzureDevOpsRepository>()
                        }))
                    };
                }

                // Apply search filter
                var filteredRepositories = _paginationHelper.GetSearchRepositories(allRepositories, searchTerm!);
                // Used only to choose the response message. The repository list itself is returned
                // or paged unchanged.
                var totalRepositories = filteredRepositories.Count;

                // Handle non-paginated requests
                if (pagination == null || string.IsNullOrEmpty(contentFilter))
                {
                    // With no pagination or an empty content filter, every filtered repository is
                    // returned in one response without pagination state. A search that matches
                    // nothing is still Success; for example, term "abc" with 0 matches returns an
                    // empty list with the "No repositories match" message.
                    return new EnumerateStorageContentRpcResponse
                    {
                        Result = RpcResponse.ResultType.Success,
                        ResponseMessage = searchTerm != null && totalRepositories == 0 
                            ? "No repositories match your search criteria. Please try different search terms."
                            : "Azure DevOps repositories enumerated successfully",
                        Content = JsonObject.Create(JsonSerializer.SerializeToElement(new EnumerateAzureDevOpsRepositoriesResponse
                        {
                            Result = RpcResponse.ResultType.Success,
                            Repositories = filteredRepositories
                        }))
                    };
                }

                // Handle paginated requests
                return await HandlePaginatedRequest(
                    azureDevOpsClient, 
                    filteredRepositories, 
                    connectionName!, 
                    connectionId!, 
                    pagination, 
                    enumerateStorageContentEvent.PrioritizedRepositories, 
                    cancellationToken);
            }
            catch (Exception ex)
            {
                // Any exception, including cancellation during the remote fetch, is reported as
                // Error with its message passed back to the caller.
                _logger.LogError(ex, "Unexpected error occurred when enumerating Azure DevOps repositories");
                return new EnumerateStorageContentRpcResponse
                {
                    Result = RpcResponse.ResultType.Error,
                    ResponseMessage = $"Unexpected error occurred when enumerating Azure DevOps repositories. Error: {ex.Message}"
                };
            }
        }

        #region Private Methods

        /// <summary>
        /// Builds one page of at most PageSize repositories. Validated prioritized repositories
        /// come first, then unconsumed items from allRepositories at the cursor. The prioritized
        /// list is updated along the way and hashed into the next pagination.
        /// </summary>
        private async Task<EnumerateStorageContentRpcResponse> HandlePaginatedRequest(
            IAzureDevOpsClient client,
            List<AzureDevOpsRepository> allRepositories,
            string connectionName,
            string connectionId,
            Pagination pagination,
            List<PrioritizedRepositories>? prioritizedRepositories,
            CancellationToken cancellationToken)
        {
            // Initialize parameters
            var newPageSize = pagination.PageSize ?? 0;
            // A prioritized list sent by the caller is used as is. Only when it is null are the
            // scanned repositories for the connection loaded, with an empty id if none is known.
            prioritizedRepositories ??= await _repositoryHelper.GetScannedRepositories(
                connectionId ?? "", 
                cancellationToken);

            // Get validated repositories
            var validatedRepositories = await _paginationHelper.GetValidatedScannedRepositories(
                client, 
                connectionName, 
                pagination.ContentFilter ?? string.Empty, 
                prioritizedRepositories!, 
                newPageSize, 
                cancellationToken);

            // These validated repositories head the page and reduce the room left for general
            // ones. A missing PageSize counts as 0, so with no validated repositories the branch
            // below returns an empty page.
            var validatedScannedRepositories = validatedRepositories.Repositories;

            // Update prioritized repositories
            prioritizedRepositories = validatedRepositories.PrioritizedRepositories;

            // Calculate remaining page size
            newPageSize -= (ushort)validatedScannedRepositories.Count;

            // If newPageSize == 0, the page is already filled by the validated repositories
            if (newPageSize == 0)
            {
                // The updated prioritized list is hashed and handed to CreateNextPagination, so
                // the next page reflects the list as changed by this request.
                var newHashContentFilter = ObjectHashHelper.ComputeObjectHash(prioritizedRepositories);
                // This counts as the last page only when the validated repositories are as many as
                // the whole filtered list. For example, 10 validated of 10 total ends paging,
                // while 10 of 25 does not.
                var finalIsLastPage = validatedScannedRepositories.Count == allRepositories.Count;
                // No item of allRepositories was read on this path, so the incoming cursor is
                // passed on unchanged and the next request starts at the same offset.
                var finalNextPagination = PaginationHelper.CreateNextPagination(
                    pagination, 
                    newHashContentFilter,
                    pagination.Cursor,  // Keep same cursor (don't advance)
                    finalIsLastPage);
                
                // The page holds only the validated repositories. The updated prioritized list
                // travels back in the content so the caller can send it with the next request.
                return new EnumerateStorageContentRpcResponse
                {
                    Result = RpcResponse.ResultType.Success,
                    ResponseMessage = "Azure DevOps repositories enumerated successfully",
                    Content = JsonObject.Create(JsonSerializer.SerializeToElement(new EnumerateAzureDevOpsRepositoriesResponse
                    {
                        Result = RpcResponse.ResultType.Success,
                        Repositories = validatedScannedRepositories,
                        Pagination = finalNextPagination,
                        PrioritizedRepositories = prioritizedRepositories
                    }))
                };
            }

            // Fetch remaining repositories
            var paginationProps = new PaginationProps
            {
                ConnectionName = connectionName,
                NumberOfRequestedItems = newPageSize,
                PrioritizedRepositories = prioritizedRepositories,
                Pagination = pagination,
                Cursor = pagination.Cursor
            };

            // Called synchronously and returned directly. This method awaits only the
            // scanned-repository load and the validation above.
            return FetchRemainingRepositoriesWithPagination(
                validatedScannedRepositories, 
                allRepositories, 
                paginationProps, 
                cancellationToken);
        }

        /// <summary>
        /// Tops up the page with items from allRepositories, starting at the offset encoded in the
        /// cursor. Each batch is merged against the prioritized list, and the response records the
        /// offset reached as the next cursor.
        /// </summary>
        private static EnumerateStorageContentRpcResponse FetchRemainingRepositoriesWithPagination(
            List<AzureDevOpsRepository> validatedScannedRepositories,
            List<AzureDevOpsRepository> allRepositories,
            PaginationProps paginationProps,
            CancellationToken cancellationToken)
        {
            // Replaced after each merge, so every batch is checked against the list as left by the
            // previous one. The final version is hashed and returned.
            var workingPrioritizedRepositories = paginationProps.PrioritizedRepositories;
            // The number of slots still free after the validated repositories. The loop stops when
            // this reaches 0.
            var remainingPageSize = paginationProps.NumberOfRequestedItems;
            // The cursor is turned into an index into allRepositories. The new cursor written at
            // the end is this index plus every item read here.
            var startOffset = PaginationHelper.ConvertCursorToOffset(paginationProps.Cursor);
            // The page is built in a new list that starts with the validated repositories, and
            // each merged batch is appended after them.
            var finalRepositories = new List<AzureDevOpsRepository>(validatedScannedRepositories);
            // Stays false if the loop never runs. It is set true once the offset reaches the end
            // of allRepositories.
            var isLastPage = false;

            // Each pass takes at most remainingPageSize items from allRepositories at startOffset.
            // The offset advances by the number of items read, not the number kept, so items
            // dropped during the merge are still consumed. Example: offset 20, 5 wanted, 3 kept →
            // offset 25, 2 still wanted. The loop ends when the page is full, the list runs out or
            // cancellation is requested; on cancellation a partial page is still returned as
            // Success.
            while (remainingPageSize > 0 && !isLastPage && !cancellationToken.IsCancellationRequested)
            {
                // Convert new repositories to the format expected by GetValidatedRepositories
                var newRepositories = allRepositories
                    .Skip(startOffset)
                    .Take(remainingPageSize)
                    .Select(repository => new RepositoriesToValidate<AzureDevOpsRepository>
                    {
                        Repository = repository,
                        Id = MetadataHelper.GetRepoNativeId(repository.Id!)
                    })
                    .ToList();

                // Use the shared helper function to merge each batch
                var validationResult = RepositoryHelper.GetValidatedRepositories(workingPrioritizedRepositories!, newRepositories);

                // Update tracking variables  
                finalRepositories.AddRange(validationResult.Repositories);
                // The merge returns the prioritized list to use from now on. Later passes, the
                // pagination hash and the response all use this value, not the list passed in.
                workingPrioritizedRepositories = validationResult.PrioritizedRepositories!;
                // Only repositories the merge kept reduce the remaining size. The next pass
                // therefore asks for fewer items, as in the 5 wanted, 3 kept, 2 still wanted case.
                remainingPageSize -= (ushort)validationResult.Repositories.Count;
                startOffset += newRepositories.Count;

                // Check for end of data
                isLastPage = startOffset >= allRepositories.Count;
            }

            // Create pagination response
            var newPagination = PaginationHelper.CreateNextPagination(
                paginationProps.Pagination,
                ObjectHashHelper.ComputeObjectHash(workingPrioritizedRepositories),
                startOffset.ToString(),
                isLastPage);

            // Return final response
            return new EnumerateStorageContentRpcResponse
            {
                Result = RpcResponse.ResultType.Success,
                ResponseMessage = "Azure DevOps repositories enumerated successfully",
                Content = JsonObject.Create(JsonSerializer.SerializeToElement(new EnumerateAzureDevOpsRepositoriesResponse
                {
                    Result = RpcResponse.ResultType.Success,
                    Repositories = finalRepositories,
                    Pagination = newPagination,
                    PrioritizedRepositories = workingPrioritizedRepositories
                }))
            };
        }

        #endregion
    }
}
