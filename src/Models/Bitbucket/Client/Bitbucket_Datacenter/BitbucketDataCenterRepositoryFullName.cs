/*
 * Immutable record holding an owner display name and repository name, both required at
 * initialization.
 */
using System.Diagnostics.CodeAnalysis;

namespace Jalridex.Mddso.SourceCode.Models.Bitbucket.Client.Bitbucket_Datacenter;

public sealed record BitbucketDataCenterRepositoryFullName
{
    public required string OwnerDisplayName { get; init; }

    public required string RepositoryName { get; init; }
}
