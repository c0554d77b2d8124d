/*
 * Lists the branches of a GitHub repository as references for a discovery query. It returns one
 * page of branch names, the total count and the resolved default branch. It checks that the
 * credentials are GitHub ones, builds a client from them, reads the numeric repository id from the
 * event, then fetches the repository and every branch. A non-blank search term sends the names
 * through a search-and-paginate helper, and otherwise plain page-based pagination is applied. A
 * credential mismatch or an empty repository gives Failure, a GitHubHandlerException propagates to
 * the caller, and any other exception becomes an Error response.
 */
using MediatR;
using Microsoft.Extensions.Logging;
using Mddso.Common.Models.Pagination;
using Mddso.Common.RpcResponses;
using Mddso.Common.Services.Interfaces.ServiceSpecific;
using Mddso.Common.Services.Interfaces.ServiceSpecific.Strategies;
using jalridex.mdss.eventbus.common;
using Jalridex.Mddso.SourceCode.Exceptions;
using Jalridex.Mddso.SourceCode.Exceptions.GitHub;
using Jalridex.Mddso.SourceCode.Factories.GitHub;
using Jalridex.Mddso.SourceCode.Helpers.GitHub;
using Jalridex.Mddso.SourceCode.Models.GitHub;
using System.Threading;
using System.Threading.Tasks;
using Mddso.Common.Helpers;
using Mddso.Common.Helpers.SourceCode;

namespace Jalridex.Mddso.SourceCode.Handlers.GitHub
{
    internal class  GitHubEnumerateReferencesStrategy : IEnumerateReferencesStrategy
    {
        private readonly IGitHubClientFactory _gitHubClientFactory;
        private readonly ILogger<GitHubEnumerateReferencesStrategy> _logger;
        public GitHubEnumerateReferencesStrategy(
            IGitHubClientFactory gitHubClientFactory,
            ILogger<GitHubEnumerateReferencesStrategy> logger)
        {
            _gitHubClientFactory = gitHubClientFactory;
            _logger = logger;

        }

        public async Task<EnumerateRepositoryReferenceResponse> EnumerateReferences(
            global::Mddso.Common.Mediator.Integrations.Discovery.EnumerateReferences.EnumerateRepositositoryReferencesQueryRequest request,
            CredentialsMessage credentials,
            CancellationToken cancellationToken)
        {
            // This check sits before the try block, so a cancelled token throws to the caller
            // instead of becoming an Error response.
            cancellationToken.ThrowIfCancellationRequested();
            var enumerateBranchesEvent = request.EnumerateRepositoryReferencesEvent;

            // Only a GitHubCredentialsMessage can build a client, so any other subtype, or null,
            // stops here with Failure before any network call.
            if (credentials is not GitHubCredentialsMessage githubCredentials)
            {
                _logger.LogError("{ErrorMessage}", "Failed to parse the provided credentials. Please verify the credentials format is correct.");

                return new EnumerateRepositoryReferenceResponse
                {
                    Result = RpcResponse.ResultType.Failure,
                    ResponseMessage = "Failed to parse the provided credentials. Please verify the credentials format is correct."
                };
            }

            try
            {
                var github = _gitHubClientFactory.CreateGitHubClient(
                    githubCredentials,
                    cancellationToken);

                // The native id must parse as a long, and a non-numeric value throws a
                // FormatException that the general catch turns into an Error response.
                var repositoryId = long.Parse(MetadataHelper.GetRepoNativeId(enumerateBranchesEvent.RepositoryId));
                // The repository is fetched only for its DefaultBranch, which feeds the default
                // reference resolution below.
                var repository = await github.Repository.Get(repositoryId);
                var branches = await github.Repository.Branch.GetAll(repositoryId);
                var branchesTotal = branches.Count;

                // A repository with no branches is reported as Failure rather than as an empty
                // Success page.
                if (branchesTotal == 0)
                {
                    _logger.LogError("No branches found for repository Id: {RepositoryId}", repositoryId);

                    return new EnumerateRepositoryReferenceResponse
                    {
                        Result = RpcResponse.ResultType.Failure,
                        ResponseMessage = $"No branches found for repository Id: {repositoryId}"
                    };
                }

                var search = enumerateBranchesEvent.Search;
                var pagination = enumerateBranchesEvent.Pagination;

                // The default is resolved from all branch names before any search or paging, so it
                // is the same whichever page or filter is requested.
                var defaultReference = SourceCodeDefaultReferenceHelper.Resolve(
                    repoDefaultReference: repository.DefaultBranch,
                    references: branches.Select(b => b.Name));

                if (!string.IsNullOrWhiteSpace(search))
                {
                    var searchResult = ReferenceSearchHelper.SearchAndPaginate(
                        references: branches.Select(b => b.Name),
                        search: search,
                        pagination: pagination);

                    // No match is still Success, with an empty list and a hint message, so callers
                    // can tell an empty search from a failed call.
                    if (searchResult.Total == 0)
                    {
                        return new EnumerateRepositoryReferenceResponse
                        {
                            Result = RpcResponse.ResultType.Success,
                            DefaultReference = defaultReference,
                            References = [],
                            TotalReferences = 0,
                            ResponseMessage = "No references match your search criteria. Please try different search terms.",
                        };
                    }
                    return new EnumerateRepositoryReferenceResponse
                    {
                        Result = RpcResponse.ResultType.Success,
                        DefaultReference = defaultReference,
                        References = searchResult.Page,
                        TotalReferences = searchResult.Total,
                    };
                }

                // Without a search, TotalReferences reports every branch while References holds
                // only the requested page.
                var referencesPaginated = PaginationHelper.ApplyPageBasedPagination(
                    references: branches.Select(b => b.Name).ToList(),
                    pagination: pagination);

                return new EnumerateRepositoryReferenceResponse
                {
                    Result = RpcResponse.ResultType.Success,
                    DefaultReference = defaultReference,
                    References = referencesPaginated,
                    TotalReferences = (uint)branchesTotal
                };
            }
            catch (GitHubHandlerException)
            {
                // GitHub-specific failures are rethrown untouched so they reach the caller as
                // exceptions instead of being folded into an Error response.
                throw;
            }
            catch (Exception ex)
            {
                // Any other exception, including failures in client creation or the API calls, is
                // logged and returned as Error with the exception message appended.
                _logger.LogError(ex, "Unexpected error occurred when trying to enumerate GitHub branches");
                return new EnumerateRepositoryReferenceResponse
                {
                    Result = RpcResponse.ResultType.Error,
                    ResponseMessage = $"Unexpected error occurred when trying to enumerate GitHub branches. Error: {ex.Message}"
                };
            }
        }
    }
}
