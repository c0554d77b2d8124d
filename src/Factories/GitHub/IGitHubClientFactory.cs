/*
 * Yields two GitHub access paths from one credentials message: an Octokit REST client and an
 * Octokit.GraphQL connection, which the Connection alias selects.
 */
using Octokit;
using Octokit.GraphQL;
using Jalridex.Mddso.SourceCode.Models.GitHub;
using Connection = Octokit.GraphQL.Connection;

namespace Jalridex.Mddso.SourceCode.Factories.GitHub;

public interface IGitHubClientFactory
{
    IGitHubClient CreateGitHubClient(GitHubCredentialsMessage storageCredentials, CancellationToken cancellationToken = default);
    Connection CreateGitHubConnection(GitHubCredentialsMessage storageCredentials, CancellationToken cancellationToken = default);
}
