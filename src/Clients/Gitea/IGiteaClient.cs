using Mddso.Common.Models.Pagination;
using Jalridex.Mddso.SourceCode.Models.Gitea;

namespace Jalridex.Mddso.SourceCode.Clients.Gitea;

/// <summary>
/// The Gitea REST calls of one instance, made with one personal access token.
/// </summary>
public interface IGiteaClient
{
    Task<GiteaPage> GetRepositoriesPage(PageBasedPagination pagination, string? search, CancellationToken cancellationToken = default);

    Task<GiteaRepo?> GetRepository(string repositoryFullName, CancellationToken cancellationToken = default);

    Task<List<GiteaBranch>> GetBranches(string repositoryFullName, PageBasedPagination? pagination = null, CancellationToken cancellationToken = default);

    Task DeleteFile(string repositoryFullName, string branch, string filePath, string message, CancellationToken cancellationToken = default);
}
