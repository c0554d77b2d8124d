/*
 * Value-compared immutable record locating a repository by owner type, owner slug and repository
 * slug.
 */
using System.Diagnostics.CodeAnalysis;

namespace Jalridex.Mddso.SourceCode.Models.Bitbucket.Client.Bitbucket_Datacenter;

public sealed record BitbucketDataCenterRepositoryId
{
    public required string OwnerType { get; init; }

    public required string OwnerSlug { get; init; }

    public required string RepositorySlug { get; init; }
}
