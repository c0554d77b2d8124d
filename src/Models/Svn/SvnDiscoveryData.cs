/*
 * Describes where an SVN scan reads from: a repository path, a branch with its path relative to
 * the repository, and an optional revision. FromRequestDiscoveryStartEvent builds it from a scan
 * projection, and FullPhysicalPath joins the repository and branch paths.
 */
using Mddso.Common.Data.Projections;
using Mddso.Common.Helpers;
using Mddso.Common.Models;
using Jalridex.Mddso.SourceCode.Exceptions;

namespace Jalridex.Mddso.SourceCode.Models.Svn;

public sealed class SvnDiscoveryData : StorageSpecificDiscoveryData
{
    public required string Path { get; init; }
    public string Branch { get; private init; } = "trunk";
    public required string BranchPath { get; init; }
    public string? Revision { get; private init; }

    /// <summary>
    /// Joins with exactly one slash between the parts: Path "repo/" and BranchPath "/branches/x"
    /// give "repo/branches/x"; an empty BranchPath returns Path unchanged.
    /// </summary>
    public string FullPhysicalPath =>
        !string.IsNullOrEmpty(BranchPath)
            ? Path.TrimEnd('/') + "/" + BranchPath.TrimStart('/')
            : Path;

    public static SvnDiscoveryData FromRequestDiscoveryStartEvent(ScanCompositeProjectionSql scanComposite)
    {
        // A null or empty id skips MetadataHelper and fails the check below, which throws a
        // DiscoveryException naming the scan id.
        var repositoryId = string.IsNullOrEmpty(scanComposite.RepositoryId)
            ? ""
            : MetadataHelper.GetRepoNativeId(scanComposite.RepositoryId);

        if (string.IsNullOrWhiteSpace(repositoryId))
        {
            throw new DiscoveryException(
                "Expected a repositoryId to be provided in scan extension table with scan ID: " +
                scanComposite.Id);
        }

        // A null reference defaults to trunk. Trunk in any letter case gives an empty branch path,
        // so FullPhysicalPath is just the repository path, while "branches/x" is used as the
        // branch path as is.
        var branch = scanComposite.RepositoryReference ?? "trunk";
        var branchPath = branch.Equals("trunk", StringComparison.OrdinalIgnoreCase) ? "" : branch;

        var revision = scanComposite.RepositoryRevision;

        if (!string.IsNullOrWhiteSpace(repositoryId))
        {
            return new SvnDiscoveryData { Path = repositoryId, BranchPath = branchPath, Branch = branch, Revision = revision };
        }

        throw new DiscoveryException(
            "Expected a repository path to be provided in scan extension table with scan ID: " +
            scanComposite.Id);
    }
}
