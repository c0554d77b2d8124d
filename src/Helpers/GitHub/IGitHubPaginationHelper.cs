/*
 * Pages through GitHub repositories. Fetching a page and the last-page check use a GraphQL
 * connection, while validating prioritized repositories uses the REST client. The alias makes
 * Connection mean the Octokit.GraphQL type, and validation can return null.
 */
using Mddso.Common.Models.Pagination;
using Octokit;
using Octokit.GraphQL;
using Jalridex.Mddso.SourceCode.Models.GitHub;
using Connection = Octokit.GraphQL.Connection;

namespace Jalridex.Mddso.SourceCode.Helpers.GitHub;

public interface IGitHubPaginationHelper
{
    Task<bool> IsLastPage(Connection gitHubConnection, int totalRepositories, CancellationToken cancellationToken);

    Task<GitHubPage> GetGitHubPage(Connection gitHubConnection, string connectionName,
        string search, ushort? pageSize = default, string? cursor = null, CancellationToken cancellationToken = default);

    Task<ValidationResult<GitHubRepository>?> GetValidatedScannedRepositories(IGitHubClient gitHubClient, List<PrioritizedRepositories> prioritizedRepositories, ushort requestedItems, string connectionName);
}
