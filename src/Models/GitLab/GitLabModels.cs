using System.Text.Json.Serialization;
using Mddso.Common.Events.Discovery;

namespace Jalridex.Mddso.SourceCode.Models.GitLab;

/// <summary>
/// A project as GitLab's REST API v4 lists it (GET /projects, GET /groups/:id/projects).
/// </summary>
[Serializable]
public sealed record GitLabProject
{
    [JsonPropertyName("id")]
    public long Id { get; init; }

    [JsonPropertyName("name")]
    public string Name { get; init; } = string.Empty;

    /// <summary> "private", "internal" or "public". </summary>
    [JsonPropertyName("visibility")]
    public string? Visibility { get; init; }

    [JsonPropertyName("default_branch")]
    public string? DefaultBranch { get; init; }

    [JsonPropertyName("name_with_namespace")]
    public string? NameWithNamespace { get; init; }

    [JsonPropertyName("path_with_namespace")]
    public string? PathWithNamespace { get; init; }

    [JsonPropertyName("created_at")]
    public DateTime? CreatedAt { get; init; }

    [JsonPropertyName("last_activity_at")]
    public DateTime? LastActivityAt { get; init; }

    [JsonPropertyName("empty_repo")]
    public bool EmptyRepo { get; init; }

    /// <summary>
    /// GitLab v4 has no "public" field; only the public visibility counts.
    /// </summary>
    [JsonIgnore]
    public bool IsPublic => string.Equals(Visibility, "public", StringComparison.OrdinalIgnoreCase);
}

/// <summary>
/// A GitLab project as this service lists it to the platform.
/// </summary>
[Serializable]
public sealed record GitLabRepository
{
    public required string Id { get; init; }

    public required string Name { get; init; }

    public required bool Private { get; init; }

    public required string DefaultBranch { get; init; }

    public required string NameWithNamespace { get; init; }

    public string? PathWithNamespace { get; init; }

    public DateTime? CreatedAt { get; init; }

    public DateTime? LastActivityAt { get; init; }

    public bool EmptyRepo { get; init; }
}

/// <summary>
/// Storage message type for GitLab; it adds nothing to the StorageMessage base.
/// </summary>
[Serializable]
public sealed class GitLabStorageMessage : StorageMessage
{
}

/// <summary>
/// The object storage metadata of a discovered GitLab repository archive.
/// </summary>
[Serializable]
public sealed record GitLabSdkObjectStorageMetadata
{
    public GitLabSdkObjectStorageMetadata()
    {
        // Object initializers run after this, so a caller can still override it.
        StorageProtocolType = 108;
    }

    public required string Path { get; init; }

    public required string RepositoryId { get; init; }

    public required string CommitHash { get; init; }

    public required string LinkSelf { get; init; }

    public int StorageProtocolType { get; init; }
}
