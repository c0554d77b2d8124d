using Mddso.Common.Events.Discovery;
using Microsoft.Extensions.Logging;
using jalridex.mdcs.common;
using Jalridex.Mddso.SourceCode.Helpers.GitHub;
using Jalridex.Mddso.SourceCode.Models.GitHub;
using Jalridex.Mddso.SourceCode.Handlers.GitHub.Interfaces;
using Octokit;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Jalridex.Mddso.SourceCode.Handlers.GitHub.RegularDiscovery
{
    /// <summary>
    /// Lists every file under a directory of one repository branch and reports whether discovery
    /// succeeded.
    /// </summary>
    public class GitHubStorageDiscoveryHandler : IGitHubDiscoveryHandler
    {
        private readonly IGitHubDiscoveryHelper _gitHubDiscoveryHelper;
        private readonly ILogger<GitHubStorageDiscoveryHandler> _logger;
        public GitHubStorageDiscoveryHandler(IGitHubDiscoveryHelper gitHubDiscoveryHelper, ILogger<GitHubStorageDiscoveryHandler> logger)
        {
            _gitHubDiscoveryHelper = gitHubDiscoveryHelper;
            _logger = logger;
        }

        /// <summary>
        /// Handles the discovery of files within a repository recursively starting from a specified directory and on a specified branch.
        /// </summary>
        /// <param name="githubClient">Authenticated GitHub client.</param>
        /// <param name="gitHubDirectoryDetails">Details about the specified directory.</param>
        /// <param name="scanMessageId">Message Id</param>
        /// <param name="cancellationToken">A token to cancel the operation.</param>
        /// <returns>Details after scan is finished!</returns>
        public async Task<DiscoveryRequestFinishedInformation> Handle(
            IGitHubClient githubClient,
            GitHubDirectoryDetails gitHubDirectoryDetails,
            string scanMessageId,
            CancellationToken cancellationToken = default)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // Discovery always runs against a named branch; there is no fallback to the repository
            // default.
            var reference = gitHubDirectoryDetails.Branch;

            if (string.IsNullOrWhiteSpace(reference))
            {
                // The repository name is fetched only for this log message; a failing lookup logs
                // "N/A" as the name, so the handler still returns Failed.
                _logger.LogError("Discovery failed for repository ID:{_repositoryId} Name:{_repositoryName} because there were no branches provided!",
                    gitHubDirectoryDetails.RepositoryId, await githubClient.Repository.Get(gitHubDirectoryDetails.RepositoryId).ContinueWith(t => t.IsCompletedSuccessfully ? t.Result.Name : "N/A"));
                return new DiscoveryRequestFinishedInformation(DiscoveryRequestFinishedState.Failed);
            };
            _logger.LogInformation(
                    "Starting storage discovery for repositoryID: {_repoId} and {_refName}: {_refValue}",
                    gitHubDirectoryDetails.RepositoryId,
                    gitHubDirectoryDetails.Branch.IsNullOrWhiteSpace() ? "N/A" : "Branch",
                    reference);

            try
            {
                // The whole tree walk happens in the helper; any exception it raises is sorted by
                // the catches below.
                var result = await _gitHubDiscoveryHelper.GetFilesRecursively(gitHubDirectoryDetails, githubClient, scanMessageId);

                return new DiscoveryRequestFinishedInformation(DiscoveryRequestFinishedState.Success)
                {
                    DiscoveredObjects = result
                };

            }
            catch (NotFoundException ex)
            {
                // The same name lookup runs here; a repository that is gone or inaccessible logs
                // "N/A" as the name instead of throwing out of the catch.
                _logger.LogError(ex,
                    "Repository is empty or reference not found for ID:{_repositoryId} Name:{_repositoryName} using as reference {_referanceName}: {_reference}",
                    gitHubDirectoryDetails.RepositoryId,
                    await githubClient.Repository.Get(gitHubDirectoryDetails.RepositoryId).ContinueWith(t => t.IsCompletedSuccessfully ? t.Result.Name : "N/A"),
                    gitHubDirectoryDetails.Branch.IsNullOrWhiteSpace() ? "N/A" : "Branch",
                    reference);
                // An empty repository or a missing path is treated as a finished scan with nothing
                // found, not as a failure, so no objects are attached.
                return new DiscoveryRequestFinishedInformation(DiscoveryRequestFinishedState.Success);
            }

            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to GetAllContentsByRef(\"{_repositoryId}\",\"{_path}\", \"{_branch}\") with ex:{_msg}",
                    gitHubDirectoryDetails.RepositoryId,
                    gitHubDirectoryDetails.Path,
                    gitHubDirectoryDetails.Branch,
                    ex.Message);
                // Every other error, including API limits and network faults, ends this discovery
                // as Failed.
                return new DiscoveryRequestFinishedInformation(DiscoveryRequestFinishedState.Failed);
            }
        }
    }
}
