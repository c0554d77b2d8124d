/*
 * Lists the branches of one Gitea repository for an enumerate-references request, filtered by an
 * optional search and paged. The credentials type is checked first. Then a client is built and the
 * repository is fetched by the name derived from the event's repository id. Its branch names go
 * both to the search helper and to the default-branch resolver. Wrong credentials, a missing
 * repository or a repository without branches are answered as Failure. A GiteaHandlerException is
 * rethrown, and any other exception becomes an Error response carrying its message.
 */
using Mddso.Common.Events;
using Mddso.Common.Helpers;
using Mddso.Common.Helpers.SourceCode;
using Mddso.Common.Mediator.Integrations.Discovery.EnumerateReferences;
using Mddso.Common.RpcResponses;
using Mddso.Common.Services.Interfaces.ServiceSpecific;
using Mddso.Common.Services.Interfaces.ServiceSpecific.Strategies;
using Microsoft.Extensions.Logging;
using Jalridex.Mddso.SourceCode.Exceptions.Gitea;
using Jalridex.Mddso.SourceCode.Factories.Gitea;
using Jalridex.Mddso.SourceCode.Models.Gitea;
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Threading;
using jalridex.mdss.eventbus.common;

namespace Jalridex.Mddso.SourceCode.Handlers.Gitea
{
    internal class GiteaEnumerateReferencesStrategy : IEnumerateReferencesStrategy
    {
        private readonly IGiteaClientFactory _giteaClientFactory;
        private readonly ILogger<GiteaEnumerateReferencesStrategy> _logger;

        public GiteaEnumerateReferencesStrategy(IGiteaClientFactory giteaClientFactory, ILogger<GiteaEnumerateReferencesStrategy> logger)
        {
            _giteaClientFactory = giteaClientFactory;
            _logger = logger;
        }

        public async Task<EnumerateRepositoryReferenceResponse> EnumerateReferences(EnumerateRepositositoryReferencesQueryRequest request, CredentialsMessage credentials, CancellationToken cancellationToken)
        {
            // Cancellation is checked here only once. A cancellation raised later by the client
            // calls is an ordinary exception to the catch below and comes back as Error.
            cancellationToken.ThrowIfCancellationRequested();

            EnumerateRepositoryReferencesEvent enumerateBranchesEvent = request.EnumerateRepositoryReferencesEvent;

            // Wrong credential types are reported as Failure before any client is built.
            if (credentials is not GiteaCredentialsMessage giteaCredentialsMessage)
            {
                _logger.LogError("Invalid credentials type for Gitea");
                return new EnumerateRepositoryReferenceResponse()
                {
                    Result = RpcResponse.ResultType.Failure,
                    ResponseMessage = "Invalid credentials type for Gitea"
                };
            }

            try
            {
                // The client is built inside the try, so a failure from the factory is handled
                // like any failed call.
                var client = _giteaClientFactory.CreateClient(giteaCredentialsMessage, cancellationToken);

                var repositoryFullName = MetadataHelper.GetRepoNativeId(enumerateBranchesEvent.RepositoryId);
                // A null result is treated as a missing repository, while exceptions from this
                // call go to the catch blocks instead.
                var repository = await client.GetRepository(repositoryFullName, cancellationToken);
                if (repository is null)
                {
                    _logger.LogError("Repository not found: {RepositoryFullName}", repositoryFullName);
                    return new EnumerateRepositoryReferenceResponse()
                    {
                        Result = RpcResponse.ResultType.Failure,
                        ResponseMessage = "Repository not found: " + repositoryFullName
                    };
                }

                var branches = await client.GetBranches(repositoryFullName, cancellationToken: cancellationToken);
                // A repository with no branches has nothing to scan or pick as default, so it is
                // Failure rather than an empty Success.
                if (branches.Count == 0)
                {
                    _logger.LogError("No branches found for repository: {RepositoryName}", repository.FullName);
                    return new EnumerateRepositoryReferenceResponse()
                    {
                        Result = RpcResponse.ResultType.Failure,
                        ResponseMessage = "No branches found for repository: " + repository.FullName
                    };
                }

                var search = enumerateBranchesEvent.Search;
                // Search and pagination run over all fetched branch names. The result's Page
                // becomes References and its Total becomes TotalReferences in the response.
                var referenceSearchResult = ReferenceSearchHelper.SearchAndPaginate(branches.Select(b => b.Name), search, enumerateBranchesEvent.Pagination);

                // The default is resolved from the full branch list rather than the searched page,
                // so it is returned even when the search excludes it.
                var defaultBranch = SourceCodeDefaultReferenceHelper.Resolve(repository.DefaultBranch, branches.Select(b => b.Name));

                // A non-blank search with no match is still Success, with an empty list and a hint
                // to change the terms rather than a Failure.
                if (!string.IsNullOrWhiteSpace(search) && referenceSearchResult.Total == 0)
                {
                    return new EnumerateRepositoryReferenceResponse()
                    {
                        Result = RpcResponse.ResultType.Success,
                        DefaultReference = defaultBranch,
                        References = [],
                        TotalReferences = 0,
                       ResponseMessage = "No references match your search criteria. Please try different search terms."
                    };
                }

                return new EnumerateRepositoryReferenceResponse()
                {
                    Result = RpcResponse.ResultType.Success,
                    DefaultReference = defaultBranch,
                    References = referenceSearchResult.Page,
                    TotalReferences = referenceSearchResult.Total
                };

            }
            catch (GiteaHandlerException)
            {
                // Handler exceptions are rethrown unchanged, so they reach the caller instead of
                // being folded into the generic Error response below.
                throw;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Unexpected error occurred when enumerating Gitea branches");
                return new EnumerateRepositoryReferenceResponse()
                {
                    Result = RpcResponse.ResultType.Error,
                    ResponseMessage = $"Unexpected error occurred when enumerating Gitea branches Error: {ex.Message}"
                };
            }
        }
    }
}
