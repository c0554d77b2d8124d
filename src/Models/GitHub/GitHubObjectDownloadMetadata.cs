/*
 * Adds a string object ID and a numeric repository ID to the base download metadata.
 */
using jalridex.mdcs.common;

namespace Jalridex.Mddso.SourceCode.Models.GitHub;

internal sealed class GitHubObjectDownloadMetadata : ObjectDownloadMetadata
{
    public required string ObjectId { get; init; }
    public required long RepositoryId { get; init; }
}
