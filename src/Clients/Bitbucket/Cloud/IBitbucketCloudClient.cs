using Mddso.Common.Models.Pagination;
using Jalridex.Mddso.SourceCode.Models.Bitbucket.Client;

namespace Jalridex.Mddso.SourceCode.Clients.Bitbucket.Cloud;

public interface IBitbucketCloudClient : IBitbucketClient
{
    /// <summary>
    /// One page of the repositories of the workspace given as content filter, or every page when
    /// no pagination is given. Without a workspace, the repositories of every workspace of the
    /// user are listed.
    /// </summary>
    Task<BitbucketClientPage> GetRepositoriesPage(PageBasedPagination? pagination = null, string? contentFilter = null, string? search = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// The repository by its full name "workspace/slug".
    /// </summary>
    Task<BitbucketClientRepository?> GetRepository(string repositoryFullName, CancellationToken cancellationToken = default);

    /// <summary>
    /// One page of branches, or all of them when pagination is null.
    /// </summary>
    Task<List<BitbucketClientBranch>> GetBranches(string repositoryFullName, string? search, Pagination? pagination, CancellationToken cancellationToken = default);

    /// <summary>
    /// The slugs of the workspaces the user can access.
    /// </summary>
    Task<List<string>> GetWorkspaces(CancellationToken cancellationToken = default);
}
