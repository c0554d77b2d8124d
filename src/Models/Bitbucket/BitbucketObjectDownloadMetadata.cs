/*
 * Download metadata for one Bitbucket object: object ID, repository ID, commit hash and self link,
 * all required.
 */
using jalridex.mdcs.common;

namespace Jalridex.Mddso.SourceCode.Models.Bitbucket;

internal sealed class BitbucketObjectDownloadMetadata : ObjectDownloadMetadata
{
    public required string ObjectId { get; init; }
    public required string RepositoryId { get; init; }
    public required string CommitHash { get; init; }
    public required string LinkSelf { get; init; }
}
