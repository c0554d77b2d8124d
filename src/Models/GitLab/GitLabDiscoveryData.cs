/*
 * Turns a scan's composite projection row into GitLab discovery data, throwing DiscoveryException
 * when the repository ID or reference is null, so discovery never gets either value missing.
 */
using Mddso.Common.Data.Projections;
using Mddso.Common.Models;
using Jalridex.Mddso.SourceCode.Exceptions;

namespace Jalridex.Mddso.SourceCode.Models.GitLab;

public sealed class GitLabDiscoveryData : StorageSpecificDiscoveryData
{
    public required string RepositoryId { get; init; }
    /// <summary>
    /// The private init means only the factory below can set it; instances built elsewhere keep the
    /// empty default.
    /// </summary>
    public string Branch { get; private init; } = string.Empty;

    public static GitLabDiscoveryData FromRequestDiscoveryStartEvent(ScanCompositeProjectionSql scanComposite)
    {
        string repositoryId = scanComposite.RepositoryId ??
                              throw new DiscoveryException(
                                  $"Expected a repository ID to be provided in Scan extension table for scan with ID: {scanComposite.Id}");
        // The reference may name a branch or a tag and is taken as is.
        string branch = scanComposite.RepositoryReference ??
                        throw new DiscoveryException(
                            $"Expected a repository reference (branch/tag) to be provided in Scan extension table for scan with ID: {scanComposite.Id}");

        return new GitLabDiscoveryData
        {
            RepositoryId = repositoryId,
            Branch = branch
        };
    }
}
