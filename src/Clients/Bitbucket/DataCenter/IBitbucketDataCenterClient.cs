/*
 * Declares the Data Center client, where a repository is addressed by owner filter and slug rather
 * than one full name, and projects take the place of Cloud workspaces.
 */
using Mddso.Common.Models.Pagination;
using Jalridex.Mddso.SourceCode.Models.Bitbucket.Client;

namespace Jalridex.Mddso.SourceCode.Clients.Bitbucket.DataCenter;

public interface IBitbucketDataCenterClient : IBitbucketClient
{
    Task<BitbucketClientPage> GetRepositoriesPage(PageBasedPagination? pagination = null, string? search = null, CancellationToken cancellationToken = default);

    Task<BitbucketClientRepository> GetRepository(string ownerFilter, string repositorySlug, CancellationToken cancellationToken = default);

    Task<List<BitbucketClientBranch>> GetBranches(string ownerFilter, string repositorySlug, string? search = null, Pagination? pagination = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// Callers use each project's Key as the workspace value.
    /// </summary>
    Task<List<BitbucketClientProject>> GetProjects(CancellationToken cancellationToken = default);
}
