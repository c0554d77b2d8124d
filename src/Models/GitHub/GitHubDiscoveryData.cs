using Mddso.Common.Data.Projections;
using Mddso.Common.Helpers;
using Mddso.Common.Models;
using Jalridex.Mddso.SourceCode.Exceptions;

namespace Jalridex.Mddso.SourceCode.Models.GitHub;

/// <summary>
/// Represents source-specific data received while triggering a new discovery operation, so that it no longer
/// has to be fetched from external sources retroactively.
/// </summary>
public sealed class GitHubDiscoveryData : StorageSpecificDiscoveryData
{
    /// <summary>
    /// The native repository ID.
    /// </summary>
    public required string RepositoryId { get; init; }

    /// <summary>
    /// The branch to scan.
    /// </summary>
    public string Branch { get; private init; } = string.Empty;

    /// <summary>
    /// Factory method that initialises a <see cref="GitHubDiscoveryData"/> object by using a
    /// <see cref="ScanCompositeProjectionSql"/>
    /// </summary>
    /// <param name="scanComposite">A projection that incorporates information from the Scan base table, but also from
    /// other dependent tables joined to it.</param>
    /// <returns>A new instance of <see cref="GitHubDiscoveryData"/>.</returns>
    public static GitHubDiscoveryData FromRequestDiscoveryStartEvent(ScanCompositeProjectionSql scanComposite)
    {
        // Each missing or unresolvable value throws a DiscoveryException carrying the scan ID, so
        // discovery stops here rather than proceeding with an empty repository or branch.
        var rawRepositoryId = scanComposite.RepositoryId ?? throw new DiscoveryException($"Expected a repository ID to be provided in Scan extension table for scan with ID: {scanComposite.Id}");
        // The raw stored value is resolved to the native repository ID; a null result is treated
        // as a failure, not passed on.
        var repositoryId = MetadataHelper.GetRepoNativeId(rawRepositoryId) ?? throw new DiscoveryException($"Could not fetch native repository id for repository with Id: {scanComposite.Id}");
        // The reference may name a branch or a tag; it is stored in Branch as given.
        var repositoryBranch = scanComposite.RepositoryReference ?? throw new DiscoveryException($"Expected a repository reference (branch/tag) to be provided in Scan extension table for scan with ID: {scanComposite.Id}");

        // Branch has a private init, so this factory is the only place outside the class that can
        // set it.
        return new GitHubDiscoveryData
        {
            RepositoryId = repositoryId,
            Branch = repositoryBranch
        };
    }
}
