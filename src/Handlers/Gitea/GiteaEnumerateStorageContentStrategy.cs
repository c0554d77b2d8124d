/*
 * Lists Gitea repositories for a storage connection and returns them as JSON content in an RPC
 * response. Without pagination, the whole listing comes back from the pagination helper in a
 * single call. With pagination, repositories from a prioritized list (taken from the event, looked
 * up as already scanned, or empty when searching) are validated first, and
 * FetchPaginatedRepositories then pulls further pages until the page size is filled or the last
 * page is reached. The prioritized list is replaced as repositories are served, and its hash goes
 * into the next pagination state. Credential mismatches and failed listings become Failure
 * responses, and exceptions caught inside the main try become Error responses.
 */
using Mddso.Common.Events;
using Mddso.Common.Events.Discovery;
using Mddso.Common.Helpers;
using Mddso.Common.RpcResponses;
using Mddso.Common.Models.Pagination;
using Mddso.Common.Services.Interfaces.ServiceSpecific;
using Mddso.Common.Services.Interfaces.ServiceSpecific.Strategies;
using Jalridex.Mddso.SourceCode.Clients.Gitea;
using Jalridex.Mddso.SourceCode.Factories.Gitea;
using Jalridex.Mddso.SourceCode.Helpers.Gitea;
using Jalridex.Mddso.SourceCode.Models.Gitea;
using jalridex.mdss.eventbus.common;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Logging;

namespace Jalridex.Mddso.SourceCode.Handlers.Gitea
{
    /// <summary>
    /// Gitea implementation of the storage-content enumeration strategy; it holds no per-call
    /// state, so every request flows through local variables and the PaginationProps it builds.
    /// </summary>
    internal class GiteaEnumerateStorageContentStrategy : IEnumerateStorageContentStrategy
    {
        private readonly IGiteaClientFactory _giteaClientFactory;
        private readonly IGiteaPaginationHelper _giteaPaginationHelper;
        private readonly RepositoryHelper _repositoryHelper;
        private readonly ILogger<GiteaEnumerateStorageContentStrategy> _logger;

        /// <summary>
        /// All four collaborators are stored as given; none is checked for null here.
        /// </summary>
        public GiteaEnumerateStorageContentStrategy(IGiteaClientFactory giteaClientFactory, IGiteaPaginationHelper giteaPaginationHelper, RepositoryHelper repositoryHelper, ILogger<GiteaEnumerateStorageContentStrategy> logger)
        {
            _giteaClientFactory = giteaClientFactory;
            _giteaPaginationHelper = giteaPaginationHelper;
            _repositoryHelper = repositoryHelper;
            _logger = logger;
        }

        /// <summary>
        /// Returns Success with serialized repositories, Failure when credentials or a listing are
        /// unusable, and Error when an exception is caught in the try block.
        /// </summary>
        public async Task<EnumerateStorageContentRpcResponse> EnumerateStorageContent(StorageMessage storageMessage, EnumerateStorageContentEvent enumerateStorageContentEvent, CredentialsMessage? credentialsMessage = null, CancellationToken cancellationToken = default)
        {
            // This check sits outside the try, so cancellation before any work propagates as an
            // exception instead of becoming an Error response.
            cancellationToken.ThrowIfCancellationRequested();

            // A null credentialsMessage also fails this type pattern, so a missing credential and
            // a non-Gitea credential get the same Failure response.
            if (credentialsMessage is not GiteaCredentialsMessage giteaCredentialsMessage)
            {
                _logger.LogError("Invalid credentials type for Gitea");
                return new EnumerateStorageContentRpcResponse
                {
                    Result = RpcResponse.ResultType.Failure,
                    ResponseMessage = "Invalid credentials type for Gitea"
                };
            }

            try
            {
                // One client is created per call and shared by every helper call below, including
                // the page loop in FetchPaginatedRepositories.
                var giteaClient = _giteaClientFactory.CreateClient(giteaCredentialsMessage, cancellationToken);
                var connectionName = storageMessage.Name;
                var connectionId = storageMessage.Id;
                var search = enumerateStorageContentEvent.Search;
                var pagination = enumerateStorageContentEvent.Pagination;

                // A request without pagination is answered with the full listing, with no
                // prioritized list and no next-page state.
                if (pagination == null)
                {
                    var gitRepositories = await _giteaPaginationHelper.GetAllRepos(giteaClient, search, cancellationToken);

                    // An empty result counts as a failure only without a search; a search that
                    // matches nothing gets the empty-search success below.
                    if (search == null && (gitRepositories == null || gitRepositories.Count == 0))
                    {
                        return new EnumerateStorageContentRpcResponse
                        {
                            Result = RpcResponse.ResultType.Failure,
                            ResponseMessage = "Failed to retrieve repositories. Please check your connection and try again."
                        };
                    }

                    // Repositories are converted to DTOs tagged with the connection name, the same
                    // conversion the page loop applies to each page.
                    var repositories = GiteaRepositoryHelper.GiteaReposToRepositoriesDto(gitRepositories, connectionName);

                    // If we're searching and no repositories match, return a success response with empty results
                    if (search != null && repositories.Count == 0)
                    {
                        return new EnumerateStorageContentRpcResponse
                        {
                            Result = RpcResponse.ResultType.Success,
                            ResponseMessage = "No repositories match your search criteria. Please try different search terms.",
                            Content = JsonObject.Create(JsonSerializer.SerializeToElement(new EnumerateGiteaRepositoriesResponse
                            {
                                Result = RpcResponse.ResultType.Success,
                                Repositories = Array.Empty<GiteaRepository>()
                            }))
                        };
                    }

                    // This response carries neither Pagination nor PrioritizedRepositories,
                    // because no further page is implied.
                    return new EnumerateStorageContentRpcResponse
                    {
                        Result = RpcResponse.ResultType.Success,
                        ResponseMessage = "Gitea repositories enumerated successfully",
                        Content = JsonObject.Create(JsonSerializer.SerializeToElement(new EnumerateGiteaRepositoriesResponse
                        {
                            Result = RpcResponse.ResultType.Success,
                            Repositories = repositories
                        }))
                    };
                }

                // A missing PageSize counts as zero requested items.
                var numberOfRequestedItems = pagination.PageSize ?? 0;
                // A search skips prioritization entirely by using an empty list; otherwise the
                // event's own list is preferred and the scanned repositories for this connection
                // are fetched only when the event supplies none.
                var currentPrioritizedRepositories = search != null ? new List<PrioritizedRepositories> { } : (enumerateStorageContentEvent.PrioritizedRepositories ?? (await _repositoryHelper.GetScannedRepositories(connectionId, cancellationToken)));

                // Prioritized repositories are resolved before any plain listing page, so they
                // appear first in the response.
                var validatedRepositories = await _giteaPaginationHelper.GetValidatedScannedRepositories(giteaClient, connectionName, currentPrioritizedRepositories, numberOfRequestedItems, cancellationToken);

                var repos = validatedRepositories.Repositories;
                // The validated result replaces the prioritized list, so later steps and the
                // returned hash see only what is left of it.
                currentPrioritizedRepositories = validatedRepositories.PrioritizedRepositories;
                // For example, with PageSize 10 and 4 validated prioritized repositories returned,
                // 6 items remain to be fetched from the listing.
                numberOfRequestedItems -= (ushort)repos.Count;

                // When the prioritized repositories alone fill the page, no listing page is
                // requested at all.
                if (numberOfRequestedItems <= 0)
                {
                    var newHash = ObjectHashHelper.ComputeObjectHash(currentPrioritizedRepositories);
                    // For example, a cursor at offset 20 with 5 repositories served gives a
                    // potential offset of 25, which is what IsLastPage is asked about.
                    var currentOffset = PaginationHelper.ConvertCursorToOffset(pagination.Cursor);
                    var potentialOffset = currentOffset + repos.Count;
                    var isLastPage = await _giteaPaginationHelper.IsLastPage(giteaClient, potentialOffset, cancellationToken);
                    // Unlike the final response in FetchPaginatedRepositories, no new cursor
                    // string is passed here, only the hash of the remaining prioritized list and
                    // the last-page flag.
                    var newPagination = PaginationHelper.CreateNextPagination(pagination, newHash, isLastPage: isLastPage);

                    return new EnumerateStorageContentRpcResponse
                    {
                        Result = RpcResponse.ResultType.Success,
                        ResponseMessage = "Gitea repositories enumerated successfully",
                        Content = JsonObject.Create(JsonSerializer.SerializeToElement(new EnumerateGiteaRepositoriesResponse
                        {
                            Result = RpcResponse.ResultType.Success,
                            Repositories = repos,
                            Pagination = newPagination,
                            PrioritizedRepositories = currentPrioritizedRepositories
                        }))
                    };
                }

                // Bundles the state the page loop needs so it can continue from the incoming
                // cursor with the reduced item count.
                var repoPaginationProps = new PaginationProps
                {
                    ConnectionName = connectionName,
                    NumberOfRequestedItems = numberOfRequestedItems,
                    PrioritizedRepositories = currentPrioritizedRepositories,
                    Pagination = pagination,
                    Cursor = pagination.Cursor
                };

                // The list of prioritized repositories is handed over and appended to, so they
                // stay ahead of the paged ones.
                return await FetchPaginatedRepositories(giteaClient, repoPaginationProps, repos, search, cancellationToken);
            }
            catch (Exception exception)
            {
                // Any exception thrown in the try, cancellation included, is logged and turned
                // into an Error response whose message contains the exception text.
                _logger.LogError(exception, "Unexpected error occurred when enumerating Gitea repositories");

                return new EnumerateStorageContentRpcResponse
                {
                    Result = RpcResponse.ResultType.Error,
                    ResponseMessage = "Unexpected error occurred when enumerating Gitea repositories Error: " + exception.Message
                };
            }
        }

        // Private methods

        private async Task<EnumerateStorageContentRpcResponse> FetchPaginatedRepositories(IGiteaClient giteaClient, PaginationProps paginationProps, List<GiteaRepository> giteaRepositories, string? search = null, CancellationToken cancellationToken = default)
        {
            var connectionName = paginationProps.ConnectionName;
            var numberOfRequestedItems = paginationProps.NumberOfRequestedItems;
            var prioritizedRepositories = paginationProps.PrioritizedRepositories;
            var pagination = paginationProps.Pagination;
            // The offset starts from the incoming cursor and is written back as the new cursor in
            // the final response.
            var currentOffset = PaginationHelper.ConvertCursorToOffset(paginationProps.Cursor);
            var isLastPage = false;

            // The loop stops once enough repositories have passed validation or the helper reports
            // the last page.
            while (numberOfRequestedItems > 0 && !isLastPage)
            {
                // Each pass converts the current offset and the remaining count into a page-based
                // request, so the page requested shrinks as the page fills.
                var pageBasedPagination = PaginationHelper.ConvertOffsetToPageBasedPagination(currentOffset, numberOfRequestedItems);
                var giteaPage = await _giteaPaginationHelper.GetReposPage(giteaClient, pageBasedPagination, search, cancellationToken);

                // Without a search, a failed page discards everything gathered so far, including
                // the prioritized repositories, and reports a failure. With a search, an empty
                // page ends the listing.
                if (giteaPage == null && search == null)
                {
                    return new EnumerateStorageContentRpcResponse
                    {
                        Result = RpcResponse.ResultType.Failure,
                        ResponseMessage = "Failed to retrieve repositories. Please check your connection and try again."
                    };
                }

                var gitRepositories = giteaPage?.Repositories ?? new List<GiteaRepo>();
                // A null page, which only reaches here during a search, is treated as the last
                // page so the loop ends.
                isLastPage = giteaPage?.IsLastPage ?? true;

                if (gitRepositories.Count > 0)
                {
                    // The offset advances by every repository the page returned, while the
                    // remaining count drops only by those that pass validation, so filtered-out
                    // repositories still move the cursor past them.
                    currentOffset += gitRepositories.Count;
                    var repositories = GiteaRepositoryHelper.GiteaReposToRepositoriesDto(gitRepositories, connectionName);

                    var repositoriesToValidate =
                        repositories.Select(repository => new RepositoriesToValidate<GiteaRepository>
                        {
                            Repository = repository,
                            Id = MetadataHelper.GetRepoNativeId(repository.Id)
                        }).ToList();

                    // Validation checks each page entry against the prioritized list by its native
                    // id and returns both the repositories to keep and the updated prioritized
                    // list.
                    var repoValidationResult = RepositoryHelper.GetValidatedRepositories(prioritizedRepositories, repositoriesToValidate);

                    giteaRepositories.AddRange(repoValidationResult.Repositories);

                    prioritizedRepositories = repoValidationResult.PrioritizedRepositories;

                    // For example, with offset 25 and 6 requested, a page of 6 with 2 filtered out
                    // leaves offset 31 and 2 still requested, so the loop runs again.
                    numberOfRequestedItems -= (ushort)repoValidationResult.Repositories.Count;
                }
            }

            // A search that gathered nothing, prioritized repositories included, is reported as an
            // empty success without pagination state.
            if (search != null && giteaRepositories.Count == 0)
            {
                return new EnumerateStorageContentRpcResponse
                {
                    Result = RpcResponse.ResultType.Success,
                    ResponseMessage = "No repositories match your search criteria. Please try different search terms.",
                    Content = JsonObject.Create(JsonSerializer.SerializeToElement(new EnumerateGiteaRepositoriesResponse
                    {
                        Result = RpcResponse.ResultType.Success,
                        Repositories = Array.Empty<GiteaRepository>()
                    }))
                };
            }

            // The next pagination uses the offset reached as its cursor and the hash of the
            // remaining prioritized list, which is also returned so the caller can send it back
            // with the next request.
            return new EnumerateStorageContentRpcResponse
            {
                Result = RpcResponse.ResultType.Success,
                ResponseMessage = "Gitea repositories enumerated successfully",
                Content = JsonObject.Create(JsonSerializer.SerializeToElement(new EnumerateGiteaRepositoriesResponse
                {
                    Result = RpcResponse.ResultType.Success,
                    Repositories = giteaRepositories,
                    Pagination = PaginationHelper.CreateNextPagination(pagination, ObjectHashHelper.ComputeObjectHash(prioritizedRepositories), currentOffset.ToString(), isLastPage: isLastPage),
                    PrioritizedRepositories = prioritizedRepositories
                }))
            };
        }
    }
}
