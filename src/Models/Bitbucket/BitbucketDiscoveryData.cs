/*
 * Builds Bitbucket discovery data from a scan's composite record, which must carry both a
 * repository ID and a reference name; a missing value throws DiscoveryException naming the scan
 * ID.
 */
using Mddso.Common.Models;
using Mddso.Common.Data.Projections;
using Jalridex.Mddso.SourceCode.Exceptions;

namespace Jalridex.Mddso.SourceCode.Models.Bitbucket;

public sealed class BitbucketDiscoveryData : StorageSpecificDiscoveryData
{
    public required string RepositoryId { get; init; }
    /// <summary>
    /// Private init means only code in this class can set Branch, so objects built elsewhere keep
    /// the empty default.
    /// </summary>
    public string Branch { get; private init; } = string.Empty;

    public static BitbucketDiscoveryData FromRequestDiscoveryStartEvent(ScanCompositeProjectionSql scanComposite)
    {
        // Checked before the reference, so when both are missing the error reports the repository
        // ID.
        string repositoryId = scanComposite.RepositoryId ??
                              throw new DiscoveryException(
                                  $"Expected a repository ID to be provided in Scan extension table for scan with ID: {scanComposite.Id}");

        string referenceName = scanComposite.RepositoryReference ??
                               throw new DiscoveryException(
                                   $"Expected a repository reference (branch/tag) to be provided in Scan extension table for scan with ID: {scanComposite.Id}");

        return new BitbucketDiscoveryData { RepositoryId = repositoryId, Branch = referenceName };
    }
}
