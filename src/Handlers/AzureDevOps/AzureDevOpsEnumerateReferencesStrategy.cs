/*
 * Lists the branches of an Azure DevOps repository, filtered and paged by the caller's search,
 * together with a resolved default branch. The strategy first requires Azure DevOps credentials,
 * then builds a client from the factory and maps the event's repository id to its native id. It
 * fetches the repository record and its branch list, and treats a repository with zero branches as
 * an error. Failures are returned as Error responses rather than thrown.
 */
using Microsoft.Extensions.Logging;
using Mddso.Common.Events;
using Mddso.Common.Helpers;
using Mddso.Common.Helpers.SourceCode;
using Mddso.Common.Mediator.Integrations.Discovery.EnumerateReferences;
using Mddso.Common.RpcResponses;
using Mddso.Common.Services.Interfaces.ServiceSpecific;
using Mddso.Common.Services.Interfaces.ServiceSpecific.Strategies;
using Jalridex.Mddso.SourceCode.Factories.AzureDevOps;
using Jalridex.Mddso.SourceCode.Models.AzureDevOps;
using jalridex.mdss.eventbus.common;

namespace Jalridex.Mddso.SourceCode.Handlers.AzureDevOps
{
    internal class AzureDevOpsEnumerateReferencesStrategy : IEnumerateReferencesStrategy
    {
        private readonly IAzureDevOpsClientFactory _azureDevOpsClientFactory;
        private readonly ILogger<AzureDevOpsEnumerateReferencesStrategy> _logger;

        public AzureDevOpsEnumerateReferencesStrategy(
            IAzureDevOpsClientFactory azureDevOpsClientFactory,
            ILogger<AzureDevOpsEnumerateReferencesStrategy> logger)
        {
            this._azureDevOpsClientFactory = azureDevOpsClientFactory;
            this._logger = logger;
        }


        /// <summary>
        /// Returns an Error response for wrong credentials, an empty branch list or any exception.
        /// Otherwise it returns Success with the current page of branch names and the total match
        /// count.
        /// </summary>
        public async Task<EnumerateRepositoryReferenceResponse> EnumerateReferences(
            EnumerateRepositositoryReferencesQueryRequest request,
            CredentialsMessage credentials,
            CancellationToken cancellationToken)
        {
            // Cancellation is checked once, before any work. Cancellation raised later inside the
            // try block is caught like any other exception and returned as an Error response.
            cancellationToken.ThrowIfCancellationRequested();

            var enumerateBranchesEvent = request.EnumerateRepositoryReferencesEvent;

            // The pattern match both rejects other providers' credentials and gives a typed
            // variable for the factory call.
            if (credentials is not AzureDevOpsCredentialsMessage adoCredentials)
            {
                _logger.LogError("Invalid credentials type for Azure DevOps");
                return new EnumerateRepositoryReferenceResponse
                {
                    Result = RpcResponse.ResultType.Error,
                    ResponseMessage = "Invalid credentials type for Azure DevOps"
                };
            }

            // Client creation, id mapping and both remote calls sit inside this block, so any
            // failure among them ends in the catch below.
            try
            {
                var client = this._azureDevOpsClientFactory.CreateClient(adoCredentials, cancellationToken);

                var repositoryId = MetadataHelper.GetRepoNativeId(enumerateBranchesEvent.RepositoryId);

                // The repository record supplies its display name for messages and its default
                // branch.
                var repository = await client.GetRepository(repositoryId, cancellationToken);


                var branches = await client.GetBranches(repositoryId, cancellationToken);
                var count = branches.Count;

                // A repository with no branches yields Error, not an empty Success, so callers
                // never get a list without a default candidate.
                if (count == 0)
                {
                    this._logger.LogError("No branches found for repository: {RepositoryName}", repository.Name);

                    return new EnumerateRepositoryReferenceResponse()
                    {
                        Result = RpcResponse.ResultType.Error,
                        ResponseMessage = "No branches found for repository: " + repository.Name
                    };
                }

                // The raw value may come back null here. For example, "refs/heads/main" becomes
                // "main".
                var rawDefaultBranch = StripRefsHeadsPrefix(repository.DefaultBranch);

                // A missing default branch only logs a warning. The null value still goes to the
                // resolver below.
                if (string.IsNullOrWhiteSpace(rawDefaultBranch))
                {
                    this._logger.LogWarning(
                        "Azure DevOps returned no default branch for repository {RepositoryId}; falling back to conventional resolution.",
                        enumerateBranchesEvent.RepositoryId);
                }

                var search = enumerateBranchesEvent.Search;

                // The same projection of branch names feeds both the paging helper and the default
                // resolver. The resolver sees all branches, not just the page.
                var result = ReferenceSearchHelper.SearchAndPaginate(
                    branches.Select(item => item.Name),
                    search: search,
                    enumerateBranchesEvent.Pagination);

                var defaultReference = SourceCodeDefaultReferenceHelper.Resolve(
                    rawDefaultBranch,
                    branches.Select(item => item.Name));

                // A non-empty search with zero matches is still Success. It carries the resolved
                // default and an explanatory message instead of an error.
                if (!string.IsNullOrWhiteSpace(search) && result.Total == 0)
                {
                    return new EnumerateRepositoryReferenceResponse()
                    {
                        Result = RpcResponse.ResultType.Success,
                        DefaultReference = defaultReference,
                        References = Array.Empty<string>(),
                        TotalReferences = 0,
                        ResponseMessage = "No references match your search criteria. Please try different search terms."
                    };
                }

                return new EnumerateRepositoryReferenceResponse
                {
                    Result = RpcResponse.ResultType.Success,
                    DefaultReference = defaultReference,
                    References = result.Page,
                    TotalReferences = result.Total
                };
            }
            catch (Exception exception)
            {
                // The exception message is copied into the response text returned to the caller.
                _logger.LogError(exception, "Unexpected error occurred when enumerating Azure DevOps branches");

                return new EnumerateRepositoryReferenceResponse()
                {
                    Result = RpcResponse.ResultType.Error,
                    ResponseMessage = "Unexpected error occurred when enumerating Azure DevOps branches. Error: " + exception.Message
                };
            }
        }

        /// <summary>
        /// Azure returns default ref as <c>refs/heads/main</c>; match applied presentation strips this prefix.
        /// </summary>
        private static string? StripRefsHeadsPrefix(string fullNameDefaultBranch)
        {
            // Null or whitespace input returns null. This lets the caller detect a missing default
            // with one check.
            if (string.IsNullOrWhiteSpace(fullNameDefaultBranch))
            {
                return null;
            }

            const string refsHeadsPrefix = "refs/heads/";

            // Only the first "refs/heads/" is removed, so "refs/heads/feature/x" keeps its inner
            // slash and yields "feature/x".
            if (fullNameDefaultBranch.StartsWith(refsHeadsPrefix, StringComparison.Ordinal))
            {
                return fullNameDefaultBranch[refsHeadsPrefix.Length..];
            }

            // Other slash-separated values keep only the last segment, so "a/b/dev" yields "dev".
            // A value with no slash is returned unchanged.
            var lastSlash = fullNameDefaultBranch.LastIndexOf('/');

            if (lastSlash < 0)
            {
                return fullNameDefaultBranch;
            }

            return fullNameDefaultBranch[(lastSlash + 1)..];
        }
    }
}
