/*
 * Answers a storage-content enumeration request for an SVN connection by checking the credentials
 * and repository name, listing the repository root with a WebDAV PROPFIND request, and turning
 * that listing into repositories through the pagination helper. The repositories are then filtered
 * by the search term and returned either all at once or as one page. A page is filled first with
 * prioritized repositories that the helper validates, then from the filtered list starting at the
 * cursor offset. The next cursor is the offset where scanning stopped, and the next pagination
 * carries a hash of the updated prioritized list. Exceptions after the credential check become
 * error responses instead of propagating.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Logging;
using Mddso.Common.Events;
using Mddso.Common.Events.Discovery;
using Mddso.Common.RpcResponses;
using Mddso.Common.Services.Interfaces.ServiceSpecific;
using Mddso.Common.Services.Interfaces.ServiceSpecific.Strategies;
using Mddso.Common.Helpers;
using Mddso.Common.Models.Pagination;
using jalridex.mdss.eventbus.common;
using Jalridex.Mddso.SourceCode.Clients.Svn;
using Jalridex.Mddso.SourceCode.Helpers.Svn;
using Jalridex.Mddso.SourceCode.Extensions;
using Jalridex.Mddso.SourceCode.Models.Svn;

namespace Jalridex.Mddso.SourceCode.Handlers.Svn
{
    internal class SvnEnumerateStorageContentStrategy : IEnumerateStorageContentStrategy
    {
        /// <summary>
        /// Collaborators set once by the constructor; none of them is checked for null here.
        /// </summary>
        private readonly ISvnClient _svnClient;
        private readonly ISvnPaginationHelper _svnPaginationHelper;
        private readonly RepositoryHelper _repositoryHelper;
        private readonly ILogger<SvnEnumerateStorageContentStrategy> _logger;

        /// <summary>
        /// Initializes a new instance of the SvnEnumerateStorageContentStrategy
        /// </summary>
        /// <param name="svnClient">SVN client for API communication</param>
        /// <param name="paginationHelper">Helper for SVN pagination operations</param>
        /// <param name="repositoryHelper">Helper for repository operations</param>
        /// <param name="logger">Logger for diagnostic information</param>
        public SvnEnumerateStorageContentStrategy(
            ISvnClient svnClient,
            ISvnPaginationHelper paginationHelper,
            RepositoryHelper repositoryHelper,
            ILogger<SvnEnumerateStorageContentStrategy> logger)
        {
            _svnClient = svnClient;
            _svnPaginationHelper = paginationHelper;
            _repositoryHelper = repositoryHelper;
            _logger = logger;
        }

        /// <summary>
        /// Enumerates all accessible SVN repositories for the specified connection.
        /// Retrieves all repositories first, then applies pagination locally to minimize API calls.
        /// </summary>
        /// <param name="storageMessage">Connection information for SVN authentication</param>
        /// <param name="enumerateStorageContentEvent">Event containing repository enumeration request</param>
        /// <param name="credentialMessage">SVN-specific credentials message (must be SvnCredentialsMessage)</param>
        /// <param name="cancellationToken">Cancellation token for operation timeout</param>
        /// <returns>RPC response containing repository enumeration results or error information</returns>
        public async Task<EnumerateStorageContentRpcResponse> EnumerateStorageContent(
            StorageMessage storageMessage,
            EnumerateStorageContentEvent enumerateStorageContentEvent,
            CredentialsMessage? credentialMessage = null,
            CancellationToken cancellationToken = default)
        {
            // This runs before the try block, so a token that is already cancelled throws to the
            // caller; cancellation raised later inside the try is caught by the general catch and
            // returned as an error response.
            cancellationToken.ThrowIfCancellationRequested();
            // A null credentialMessage also fails this type test, so it gets the same error
            // response as a credential of the wrong type.
            if (credentialMessage is not SvnCredentialsMessage svnCredentials)
            {
                _logger.LogError("Invalid credentials type for SVN storage content enumeration");

                return new EnumerateStorageContentRpcResponse
                {
                    Result = RpcResponse.ResultType.Error,
                    ResponseMessage = "Invalid credentials type for SVN"
                };
            }

            var connectionName = storageMessage.Name;
            var connectionID = storageMessage.Id;
            var searchTerm = enumerateStorageContentEvent.Search;

            var pagination = enumerateStorageContentEvent.Pagination;

            try
            {
                // Only the emptiness of the name matters for control flow; the name itself is used
                // just in the log message when the listing comes back empty.
                var repositoryName = svnCredentials.Domain.GetRepositoryName();

                if (string.IsNullOrWhiteSpace(repositoryName))
                {
                    _logger.LogError("{_msg}", "Invalid repository. The specified repository could not be found or accessed.");

                    return new EnumerateStorageContentRpcResponse
                    {
                        Result = RpcResponse.ResultType.Error,
                        ResponseMessage = "Invalid repository. The specified repository could not be found or accessed."
                    };
                }

                // Get all repository content - apply local Pagination like other plugins
                var repositories = await EnumerateRepositoryContent(svnCredentials, "", cancellationToken: cancellationToken);

                // The empty path passed above means the root is listed. A PROPFIND failure is
                // logged and rethrown by EnumerateRepositoryContent and then reaches the catch at
                // the end of this method, while an empty listing is reported here as an error.
                if (repositories.Count == 0)
                {
                    _logger.LogError("SVN repository {RepositoryName} is empty or inaccessible.", repositoryName);

                    return new EnumerateStorageContentRpcResponse
                    {
                        Result = RpcResponse.ResultType.Error,
                        ResponseMessage = "No repositories found in the connected account. Please verify the account has accessible repositories."
                    };
                }

                // The raw root listing is converted into repositories by the helper; a null or
                // empty result is treated as a failure rather than as a valid empty answer.
                var result = await _svnPaginationHelper.GetRepositories(repositories, connectionName, svnCredentials, cancellationToken);

                if (result == null || result.Count == 0)
                {
                    _logger.LogWarning("No Svn repositories found for connection: {ConnectionName}", connectionName);

                    // The error response still carries serialized content with an empty
                    // Repositories array, so a consumer that reads Content finds the expected
                    // shape.
                    var responseWhenNoReposFound = JsonSerializer.SerializeToElement(
                                        new EnumerateSvnRepositoriesResponse
                                        {
                                            Result = RpcResponse.ResultType.Error,
                                            Repositories = []
                                        });

                    return new EnumerateStorageContentRpcResponse
                    {
                        Result = RpcResponse.ResultType.Error,
                        Content = JsonObject.Create(responseWhenNoReposFound),
                        ResponseMessage = "Failed to retrieve repositories. Please check your connection and try again."
                    };
                }

                // Every later branch, including the pagination path, works on this filtered list
                // rather than the unfiltered helper result.
                var searchFilteredRepositories = _svnPaginationHelper.GetSearchRepositories(result, searchTerm);

                var totalRepositories = searchFilteredRepositories.Count;

                // Any non-null search term, including an empty string, takes this branch when
                // nothing matches, and the result is Success with an empty list rather than an
                // error.
                if (searchTerm != null && totalRepositories == 0)
                {
                    _logger.LogInformation("No repositories match search criteria for connection: {ConnectionName}", connectionName);

                    var responseWhenNoReposFound = JsonSerializer.SerializeToElement(
                                            new EnumerateSvnRepositoriesResponse
                                            {
                                                Result = RpcResponse.ResultType.Success,
                                                Repositories = []
                                            });

                    return new EnumerateStorageContentRpcResponse
                    {
                        Result = RpcResponse.ResultType.Success,
                        Content = JsonObject.Create(responseWhenNoReposFound),
                        ResponseMessage = "No repositories match your search criteria. Please try different search terms."
                    };
                }

                // Without pagination the whole filtered list goes back in one response, and
                // neither Pagination nor PrioritizedRepositories is set.
                if (pagination == null)
                {
                    _logger.LogInformation("Retrieved {Count} Svn repositories", totalRepositories);

                    var response = JsonSerializer.SerializeToElement(
                         new EnumerateSvnRepositoriesResponse
                         {
                             Result = RpcResponse.ResultType.Success,
                             Repositories = searchFilteredRepositories
                         });

                    return new EnumerateStorageContentRpcResponse
                    {
                        Result = RpcResponse.ResultType.Success,
                        Content = JsonObject.Create(response),
                        ResponseMessage = "SVN repositories enumerated successfully"
                    };
                }

                // A missing PageSize becomes 0, so such a request ends up in the full-page branch
                // below whenever no prioritized repository is validated.
                var numberOfRequestedItems = pagination.PageSize ?? 0;

                // If there is a search then we'll not prioritize so we will fetch distinct repository every time.
                var prioritizedRepositories = searchTerm != null
                    ? []
                    : enumerateStorageContentEvent.PrioritizedRepositories ?? await _repositoryHelper.GetScannedRepositories(connectionID ?? "", cancellationToken);

                // A prioritized list supplied by the event is used as given; otherwise scanned
                // repositories are looked up by connection id, with an empty string used when the
                // id is null. The helper returns both the repositories for this page and an
                // updated prioritized list, which replaces the local one.
                var validatedRepositoriesResult = await _svnPaginationHelper.GetValidatedScannedRepositories(
                                                      prioritizedRepositories,
                                                      numberOfRequestedItems,
                                                      svnCredentials,
                                                      connectionName,
                                                      cancellationToken);

                var validatedScannedRepositories = validatedRepositoriesResult.Repositories;
                prioritizedRepositories = validatedRepositoriesResult.PrioritizedRepositories;
                // Example: a page size of 10 with 3 validated prioritized repositories leaves 7
                // slots to fill from the filtered list.
                numberOfRequestedItems -= (ushort)validatedScannedRepositories.Count;

                // The page is full from prioritized repositories alone, so no cursor is produced;
                // the end flag is set only when the number returned equals the filtered total.
                if (numberOfRequestedItems == 0)
                {
                    // This hash of the updated prioritized list goes into the next pagination,
                    // alongside the list itself in the response.
                    var objectHash = prioritizedRepositories.ComputeObjectHash();
                    var allRequestedReposObtained = validatedScannedRepositories.Count == totalRepositories;

                    var nextPagination = PaginationHelper.CreateNextPagination(pagination, objectHash, null, allRequestedReposObtained);

                    _logger.LogInformation("Retrieved {Count} prioritized SVN repositories", validatedScannedRepositories.Count);

                    var response = JsonSerializer.SerializeToElement(
                        new EnumerateSvnRepositoriesResponse
                        {
                            Result = RpcResponse.ResultType.Success,
                            Repositories = validatedScannedRepositories,
                            Pagination = nextPagination,
                            PrioritizedRepositories = prioritizedRepositories
                        });

                    return new EnumerateStorageContentRpcResponse
                    {
                        Result = RpcResponse.ResultType.Success,
                        Content = JsonObject.Create(response),
                        ResponseMessage = "SVN repositories enumerated successfully"
                    };
                }

                // These props bundle the remaining slot count, the current prioritized list and
                // the incoming cursor for the local page fill.
                var paginationProps = new PaginationProps
                {
                    NumberOfRequestedItems = numberOfRequestedItems,
                    PrioritizedRepositories = prioritizedRepositories,
                    Pagination = pagination,
                    Cursor = pagination.Cursor,
                    ConnectionName = connectionName
                };

                // Filling the rest of the page needs no further server calls because the whole
                // filtered list is already in memory.
                return FetchPaginatedRepositories(paginationProps, validatedScannedRepositories, searchFilteredRepositories);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "An error occurred while enumerating SVN repositories. Exception details: {ExceptionDetails}", ex.Message);

                return new EnumerateStorageContentRpcResponse
                {
                    Result = RpcResponse.ResultType.Error,
                    ResponseMessage = "Failed to retrieve repositories. Please check your connection and try again."
                };
            }
        }

        /// <summary>
        /// Handles paginated enumeration of SVN repositories locally
        /// </summary>
        private static EnumerateStorageContentRpcResponse FetchPaginatedRepositories(PaginationProps paginationProps,
                                                                         List<SvnRepository> validatedRepositories,
                                                                         List<SvnRepository> allRepositories)
        {
            ushort remainingItems = paginationProps.NumberOfRequestedItems;
            var currentPagination = paginationProps.Pagination;

            // The cursor is read as an offset into the filtered list, which is the list passed as
            // allRepositories.
            var currentStartIndex = PaginationHelper.ConvertCursorToOffset(paginationProps.Cursor);

            List<PrioritizedRepositories> allPrioritizedRepos = paginationProps.PrioritizedRepositories;

            var isEnd = false;

            // The list is copied so that the caller's validated list is not changed when new
            // entries are appended.
            List<SvnRepository> newValidatedRepositories = new (validatedRepositories);

            // Each pass takes up to remainingItems entries from the offset. Only the number that
            // validation returns is subtracted, so filtered-out entries cause further passes.
            // Example: with 5 slots, an offset of 20 and 40 entries, entries 20 to 24 are taken;
            // if 4 come back, 1 slot remains and the next pass starts at 25. The loop ends once
            // the offset reaches the list length.
            while (remainingItems > 0 && !isEnd)
            {
                // Each candidate is paired with the native id that GetRepoNativeId derives from
                // its Id; the validation call below receives these pairs.
                List<RepositoriesToValidate<SvnRepository>> unfetchedRepositories = allRepositories.Skip(currentStartIndex).Take(remainingItems).Select(repository => new RepositoriesToValidate<SvnRepository>{Repository = repository, Id = repository.Id.GetRepoNativeId()}).ToList();

                var result = RepositoryHelper.GetValidatedRepositories(allPrioritizedRepos, unfetchedRepositories);

                newValidatedRepositories.AddRange(result.Repositories);
                // The prioritized list returned by each pass feeds the next pass and, in the end,
                // the response.
                allPrioritizedRepos = result.PrioritizedRepositories;

                remainingItems -= (ushort)result.Repositories.Count;
                // The offset advances by the number of entries examined, not the number kept, so
                // no entry is examined twice across passes.
                currentStartIndex += unfetchedRepositories.Count;

                // Once the offset reaches or passes the list length, the loop stops even when
                // slots remain, and the response is marked as the end.
                isEnd = currentStartIndex >= allRepositories.Count;
            }

           // The next cursor is the offset after the last examined entry, written as a string, so
           // that ConvertCursorToOffset can resume from it on the next request.
           var response = JsonSerializer.SerializeToElement(
               new EnumerateSvnRepositoriesResponse
               {
                   Result = RpcResponse.ResultType.Success,
                   Repositories = newValidatedRepositories,
                   Pagination = PaginationHelper.CreateNextPagination(currentPagination,
                                                   allPrioritizedRepos.ComputeObjectHash(),
                                                   currentStartIndex.ToString(),
                                                   isEnd),
                   PrioritizedRepositories = allPrioritizedRepos
               }
           );

            return new EnumerateStorageContentRpcResponse
            {
                Result = RpcResponse.ResultType.Success,
                Content = JsonObject.Create(response),
                ResponseMessage = "SVN repositories enumerated successfully"
            };
        }

        /// <summary>
        /// Fetches repository content and subfolders using WebDAV PROPFIND.
        /// This method uses actual WebDAV XML parsing for accurate SVN server communication.
        /// </summary>
        /// <param name="credentials">SVN credentials</param>
        /// <param name="path">Optional path within repository (default is root)</param>
        /// <param name="cancellationToken">Optional cancellation token</param>
        /// <returns>List of SVN files and subfolders</returns>
        private async Task<List<SvnFile>> EnumerateRepositoryContent(
            SvnCredentialsMessage credentials,
            string path = "",
            CancellationToken cancellationToken = default)
        {
            // Leading and trailing slashes are removed, and a null path becomes an empty string,
            // which stands for the repository root.
            var relativePath = path?.Trim('/') ?? string.Empty;

            try
            {
                // Perform WebDAV PROPFIND request to SVN server
                var responseXml = await _svnClient.SendPropFindRequest(credentials, relativePath, cancellationToken);

                // Parse the response using SVN pagination helper
                return _svnPaginationHelper.ParseSvnFilesFromMultiStatusResponse(responseXml, relativePath);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "An error occurred while enumerating SVN repository content at path: {Path}. Exception details: {ExceptionDetails}",
                    path, ex.Message);
                // The exception is rethrown after logging, and the only caller shown catches it
                // and turns it into an error response.
                throw;
            }
        }
    }
}
