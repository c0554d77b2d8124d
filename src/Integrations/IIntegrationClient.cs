/*
 * Finds repository info by id or name, either possibly null, and opens a titled pull request from
 * a source branch to a target branch.
 */
namespace Jalridex.Mddso.SourceCode.Integrations;

public interface IIntegrationClient
{
    Task<RepositoryInfo?> GetRepositoryById(string repositoryId, CancellationToken cancellationToken = default);
    Task<RepositoryInfo?> GetRepositoryByName(string repositoryName, CancellationToken cancellationToken = default);
    Task CreatePullRequest(string repositoryId, string sourceBranch, string targetBranch, string title, CancellationToken cancellationToken = default);
}
