namespace Jalridex.Mddso.SourceCode.Models.GitLab;

using System.Text.Json.Serialization;
using global::Mddso.Common.Services.Interfaces.ServiceSpecific;

/// <summary>
/// Represents a response for GitLab Git API v3 https://docs.gitlab.com/ee/api/repositories.html#list-repository-branches
/// </summary>
[Serializable]
public sealed record GitLabBranch
{
    /// <summary> The branch name. </summary>
    [JsonPropertyName("name")]
    public required string Name { get; init; }

    /// <summary> The info about the commit. </summary>
    [JsonPropertyName("commit")]
    public required CommitInfo CommitInfo { get; init; }

    /// <summary> Whether the branch is protected. </summary>
    [JsonPropertyName("protected")]
    public required bool Protected { get; init; }

    /// <summary> Whether the branch is default. </summary>
    [JsonPropertyName("default")]
    public required bool Default { get; init; }
}

/// <summary>
/// Represents a part of a response containing commit information for GitLab Git API v3.
/// https://docs.gitlab.com/ee/api/repositories.html#list-repository-branches
/// </summary>
[Serializable]
public sealed record CommitInfo
{
    /// <summary> The sha1 commit sha. </summary>
    [JsonPropertyName("id")]
    public string? CommitSha { get; init; }
}
