/*
 * Runs discovery over one GitHub directory with a supplied Octokit client and scan message id,
 * returning its finish information.
 */
using Mddso.Common.Events.Discovery;
using Octokit;
using Jalridex.Mddso.SourceCode.Models.GitHub;

namespace Jalridex.Mddso.SourceCode.Handlers.GitHub.Interfaces;

public interface IGitHubDiscoveryHandler
{
   Task<DiscoveryRequestFinishedInformation> Handle(IGitHubClient githubClient, GitHubDirectoryDetails gitHubDirectoryDetails, string scanMessageId, CancellationToken cancellationToken = default);
}
