using System.Text.Json.Serialization;

namespace Jalridex.Mddso.SourceCode.Models.Gitea;

/// <summary>
/// The answer of contents-ext for a file path; only the file's blob SHA is read.
/// </summary>
[Serializable]
public sealed record GiteaFileMetadata
{
    [JsonPropertyName("file_contents")]
    public required GiteaFileContents FileContents { get; init; }
}

[Serializable]
public sealed record GiteaFileContents
{
    [JsonPropertyName("sha")]
    public required string Sha { get; init; }
}
