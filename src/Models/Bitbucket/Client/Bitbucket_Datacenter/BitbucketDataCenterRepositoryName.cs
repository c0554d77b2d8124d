/*
 * Immutable record naming a repository by owner and repository slug; equal when both match.
 */
using System.Diagnostics.CodeAnalysis;

namespace Jalridex.Mddso.SourceCode.Models.Bitbucket.Client.Bitbucket_Datacenter;

public sealed record BitbucketDataCenterRepositoryName
{
    public required string OwnerSlug { get; init; }

    public required string RepositorySlug { get; init; }
}
