using Mddso.Common.Data.Projections;
using Mddso.Common.Models;
using Jalridex.Mddso.SourceCode.Exceptions;

namespace Jalridex.Mddso.SourceCode.Models.Gitea;

/// <summary>
/// Discovery settings for one Gitea scan, built from the stored scan record.
/// </summary>
public sealed class GiteaDiscoveryData : StorageSpecificDiscoveryData
{
    public required string RepositoryId { get; init; }
    public string Branch { get; private init; } = string.Empty;

    /// <summary>
    /// Fails with a DiscoveryException naming the scan ID when the repository ID or reference is
    /// null.
    /// </summary>
    public static GiteaDiscoveryData FromRequestDiscoveryStartEvent(ScanCompositeProjectionSql scanComposite)
    {
        string repositoryId = scanComposite.RepositoryId ??
                              throw new DiscoveryException(
                                  $"Expected a repository ID to be provided in Scan extension table for scan with ID: {scanComposite.Id}");
        string branch = scanComposite.RepositoryReference ??
                        throw new DiscoveryException(
                            $"Expected a repository reference (branch) to be provided in Scan extension table for scan with ID: {scanComposite.Id}");

        return new GiteaDiscoveryData
        {
            RepositoryId = repositoryId,
            Branch = branch
        };
    }
}
