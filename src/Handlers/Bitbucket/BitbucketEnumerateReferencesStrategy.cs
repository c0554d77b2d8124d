/*
 * Lists one page of a Bitbucket repository's branches, along with the total branch count and the
 * default branch. EnumerateReferences checks that the credentials are Bitbucket ones and asks the
 * factory for a client. The client's runtime type then selects the Cloud or the Data Center path.
 * Each path fetches the requested page of branches, the full unpaged branch list and the
 * repository, and BuildReferenceResponse shapes these into the response. Wrong credentials give an
 * Error result, and any exception thrown inside the try gives a Failure result.
 */
using Microsoft.Extensions.Logging;
using Mddso.Common.Mediator.Integrations.Discovery.EnumerateReferences;
using Mddso.Common.Models.Pagination;
using Mddso.Common.RpcResponses;
using Mddso.Common.Services.Interfaces.ServiceSpecific;
using Mddso.Common.Services.Interfaces.ServiceSpecific.Strategies;
using Mddso.Common.Helpers.SourceCode;
using jalridex.mdss.eventbus.common;
using Jalridex.Mddso.SourceCode.Factories.Bitbucket;
using Jalridex.Mddso.SourceCode.Handlers;
using Jalridex.Mddso.SourceCode.Models.Bitbucket;
using Jalridex.Mddso.SourceCode.Models.Bitbucket.Client;
using Jalridex.Mddso.SourceCode.Clients.Bitbucket.Cloud;
using Jalridex.Mddso.SourceCode.Clients.Bitbucket.DataCenter;

namespace Jalridex.Mddso.SourceCode.Handlers.Bitbucket
{
    internal class BitbucketEnumerateReferencesStrategy : IEnumerateReferencesStrategy
    {
        private readonly IBitbucketClientFactory _bitbucketClientFactory;
        private readonly ILogger<BitbucketEnumerateReferencesStrategy> _logger;

        public BitbucketEnumerateReferencesStrategy(IBitbucketClientFactory bitbucketClientFactory, ILogger<BitbucketEnumerateReferencesStrategy> logger)
        {
            _bitbucketClientFactory = bitbucketClientFactory;
            _logger = logger;
        }

        public async Task<EnumerateRepositoryReferenceResponse> EnumerateReferences(EnumerateRepositositoryReferencesQueryRequest request, CredentialsMessage credentials, CancellationToken cancellationToken)
        {
            // This check sits outside the try, so a token that is already cancelled throws to the
            // caller instead of becoming a Failure response.
            cancellationToken.ThrowIfCancellationRequested();

            var enumerateRepositoryReferencesEvent = request.EnumerateRepositoryReferencesEvent;

            // A credentials mismatch returns Error without throwing, so it is never reported as
            // Failure.
            if (credentials is not BitbucketCredentialsMessage bitbucketCredentials)
            {
                _logger.LogError("Invalid credentials type for Bitbucket");
                return new()
                {
                    Result = RpcResponse.ResultType.Error,
                    ResponseMessage = "Invalid credentials type for Bitbucket"
                };
            }

            try
            {
                var repositoryId = enumerateRepositoryReferencesEvent.RepositoryId;
                var pagination = enumerateRepositoryReferencesEvent.Pagination;
                var search = enumerateRepositoryReferencesEvent.Search;

                var bitbucketClient = _bitbucketClientFactory.CreateBitbucketClient(bitbucketCredentials, "MDSecureSupplyChain");

                // The first matching arm wins, so a client that implements both interfaces takes
                // the Cloud path. A client that implements neither throws, and the catch below
                // turns that into a Failure response.
                return bitbucketClient switch
                {
                    IBitbucketCloudClient cloudClient => await EnumerateCloudBranches(cloudClient, repositoryId, search, pagination, cancellationToken),
                    IBitbucketDataCenterClient dataCenterClient => await EnumerateDataCenterBranches(dataCenterClient, repositoryId, search, pagination, cancellationToken),
                    _ => throw new InvalidOperationException("Unsupported Bitbucket client type")
                };
            }
            catch (Exception ex)
            {
                // This catch handles any exception, including a cancellation raised during the
                // client calls, and reports it as Failure with the exception's message.
                _logger.LogError(ex, "Unexpected error occurred when enumerating Bitbucket branches");
                return new()
                {
                    Result = RpcResponse.ResultType.Failure,
                    ResponseMessage = $"Unexpected error occurred when enumerating Bitbucket branches. Error: {ex.Message}"
                };
            }
        }

        /// <summary>
        /// The Cloud path turns the encoded repository id into an identity and addresses the
        /// repository by the single id taken from it.
        /// </summary>
        private static async Task<EnumerateRepositoryReferenceResponse> EnumerateCloudBranches(IBitbucketCloudClient cloudClient, string encodedRepositoryId, string? search, Pagination? pagination, CancellationToken cancellationToken)
        {
            var identity = cloudClient.GetIdentity(encodedRepositoryId, false);
            var repositoryId = identity.GetRepositoryId();

            // Both branch calls use the same search term. The first call returns only the caller's
            // page. The second passes null pagination to get every matching branch, which gives
            // the total and the names for default resolution. A null result from either call
            // becomes an empty list.
            var paginatedBranches = await cloudClient.GetBranches(repositoryId, search, pagination, cancellationToken) ?? new List<BitbucketClientBranch>();
            var totalBranches = await cloudClient.GetBranches(repositoryId, search, null, cancellationToken) ?? new List<BitbucketClientBranch>();
            // A missing repository throws here, and EnumerateReferences reports it as Failure.
            var repository = await cloudClient.GetRepository(repositoryId, cancellationToken) ?? throw new InvalidOperationException("Cannot retrieve repository data!");

            return BuildReferenceResponse(paginatedBranches, totalBranches, repository.DefaultBranch, search);
        }

        private static async Task<EnumerateRepositoryReferenceResponse> EnumerateDataCenterBranches(IBitbucketDataCenterClient dataCenterClient, string encodedRepositoryId, string? search, Pagination? pagination, CancellationToken cancellationToken)
        {
            // The Data Center path addresses the repository by an owner filter plus a slug instead
            // of a single id.
            var identity = dataCenterClient.GetIdentity(encodedRepositoryId, false);
            var ownerFilter = identity.GetRepositoryOwnerFilter();
            var repositorySlug = identity.GetRepositorySlug();

            var paginatedBranches = await dataCenterClient.GetBranches(ownerFilter, repositorySlug, search, pagination, cancellationToken) ?? new List<BitbucketClientBranch>();
            var totalBranches = await dataCenterClient.GetBranches(ownerFilter, repositorySlug, search, null, cancellationToken) ?? new List<BitbucketClientBranch>();
            var repository = await dataCenterClient.GetRepository(ownerFilter, repositorySlug, cancellationToken);

            return BuildReferenceResponse(paginatedBranches, totalBranches, repository.DefaultBranch, search);
        }

        private static EnumerateRepositoryReferenceResponse BuildReferenceResponse(
            List<BitbucketClientBranch> paginatedBranches,
            List<BitbucketClientBranch> totalBranches,
            string providerDefaultBranch,
            string? search)
        {
            // The count comes from the unpaged list, so the page size does not affect it. For
            // example, with 45 matching branches and a page size of 20, TotalReferences is 45
            // while References holds 20 names.
            var totalReferences = (uint)totalBranches.Count;
            // The default reference is resolved against all matching branch names before the zero
            // check, so the empty-search Success response carries it too.
            var defaultReference = SourceCodeDefaultReferenceHelper.Resolve(providerDefaultBranch, totalBranches.Select(b => b.Name));

            // Zero matches with a search term is an empty Success result; zero branches with no
            // search is an Error, because the repository then has no branches at all.
            if (totalReferences == 0)
            {
                if (!string.IsNullOrWhiteSpace(search))
                {
                    return new EnumerateRepositoryReferenceResponse
                    {
                        Result = RpcResponse.ResultType.Success,
                        References = [],
                        TotalReferences = 0,
                        DefaultReference = defaultReference,
                        ResponseMessage = "No references match your search criteria. Please try different search terms."
                    };
                }

                return new EnumerateRepositoryReferenceResponse
                {
                    Result = RpcResponse.ResultType.Error,
                    ResponseMessage = "No branches found for the repository."
                };
            }

            // References holds only the current page's names, while TotalReferences counts every
            // match.
            return new EnumerateRepositoryReferenceResponse
            {
                Result = RpcResponse.ResultType.Success,
                References = [.. paginatedBranches.Select(b => b.Name)],
                TotalReferences = totalReferences,
                DefaultReference = defaultReference
            };
        }
    }
}
