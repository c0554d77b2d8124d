/*
 * Maps the "size" and "download_url" fields of a Bitbucket file entry; both properties are
 * required.
 */
using System.Text.Json.Serialization;

namespace Jalridex.Mddso.SourceCode.Models.Bitbucket;

internal sealed class BitbucketFileDownloadInformation
{
    [JsonPropertyName("size")]
    public required long BitbucketFileSize { get; init; }

    [JsonPropertyName("download_url")]
    public required Uri BitbucketFileDownloadUri { get; init; }
}
