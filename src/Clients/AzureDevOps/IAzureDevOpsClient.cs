/*
 * Declares the Azure DevOps calls the service relies on: listing projects, repositories and
 * branches, fetching one repository, and deleting a file on a branch with a message. Repository
 * results use the DTO type nested in AzureDevOpsClient.
 */
using Jalridex.Mddso.SourceCode.Models.AzureDevOps;

namespace Jalridex.Mddso.SourceCode.Clients.AzureDevOps;

/// <summary>
/// The Azure DevOps REST calls of one organization, made with one set of credentials.
/// </summary>
public interface IAzureDevOpsClient
{
    Task<List<AzureDevOpsProject>> GetProjects(CancellationToken cancellationToken = default);

    Task<List<AzureDevOpsClient.AzureDevOpsRepositoryDto>> GetRepositories(string? projectName, CancellationToken cancellationToken = default);

    Task<AzureDevOpsClient.AzureDevOpsRepositoryDto> GetRepository(string repositoryId, CancellationToken cancellationToken = default);

    Task<List<AzureDevOpsBranch>> GetBranches(string repositoryId, CancellationToken cancellationToken = default);

    Task DeleteFile(string repositoryId, string branch, string path, string message, CancellationToken cancellationToken = default);
}
