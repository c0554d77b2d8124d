using Jalridex.Mddso.SourceCode.Models.AzureDevOps;

namespace Jalridex.Mddso.SourceCode.Clients.AzureDevOps;

/// <summary>
/// The Azure DevOps REST calls of one organization, made with one set of credentials.
/// </summary>
public interface IAzureDevOpsClient
{
    Task<List<AzureDevOpsProject>> GetProjects(CancellationToken cancellationToken = default);

    Task<List<AzureDevOpsClient.AzureDevOpsRepositoryDto>> GetRepositories(string? projectName, CancellationToken cancellationToken = default);

    Task<List<AzureDevOpsClient.AzureDevOpsRepositoryDto>> GetAllRepositories(CancellationToken cancellationToken = default);

    Task<AzureDevOpsClient.AzureDevOpsRepositoryDto> GetRepository(string repositoryId, CancellationToken cancellationToken = default);

    Task<Dictionary<string, AzureDevOpsProject>> GetProjectsForRepositories(List<AzureDevOpsRepository> repositories, CancellationToken cancellationToken = default);

    Task<List<AzureDevOpsBranch>> GetBranches(string repositoryId, CancellationToken cancellationToken = default);

    Task<List<AzureDevOpsItem>> GetItems(string projectId, string repositoryId, string path, string branch, CancellationToken cancellationToken = default);

    Task<AzureDevOpsItem> GetItem(string projectId, string repositoryId, string path, string branch, CancellationToken cancellationToken = default);

    Task<string> GetItemContent(string projectId, string repositoryId, string path, string branch, CancellationToken cancellationToken = default);

    Task<Stream> DownloadFile(string downloadUrl, CancellationToken cancellationToken = default);

    Task DeleteFile(string repositoryId, string branch, string path, string message, CancellationToken cancellationToken = default);
}
