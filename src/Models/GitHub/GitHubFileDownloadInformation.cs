/*
 * Binds a file's JSON size and download_url fields; because both are required, deserialization
 * fails when either is missing.
 */
using System.Text.Json.Serialization;

namespace Jalridex.Mddso.SourceCode.Models.GitHub;

public sealed class GitHubFileDownloadInformation
{
    [JsonPropertyName("size")]
    public required long GitHubFileSize { get; init; }

    [JsonPropertyName("download_url")]
    public required Uri GitHubFileDownloadUri { get; init; }
}
