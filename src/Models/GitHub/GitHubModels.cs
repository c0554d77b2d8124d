/*
 * Immutable, serializable records for a repository and for the location of a stored object.
 * GitHubRepository has a private copy constructor that `with` expressions call. The metadata
 * record sets StorageProtocolType in its constructor, so callers get a default without setting it.
 */
using System.Diagnostics.CodeAnalysis;
namespace Jalridex.Mddso.SourceCode.Models.GitHub;
// For Octokit SDK

[Serializable]
public sealed record GitHubRepository
{
    public GitHubRepository()
    {
    }

    /// <summary>
    /// All ten properties are assigned here, so a `with` copy keeps every value, including the
    /// optional ones, until its initializers replace them.
    /// </summary>
    [SetsRequiredMembers]
    private GitHubRepository(GitHubRepository original)
    {
        Id = original.Id;
        Name = original.Name;
        Private = original.Private;
        DefaultBranch = original.DefaultBranch;
        FullName = original.FullName;
        LicenseName = original.LicenseName;
        Organization = original.Organization;
        PushedAt = original.PushedAt;
        CreatedAt = original.CreatedAt;
        UpdatedAt = original.UpdatedAt;
    }
    public required string Id { get; init; }

    public required string Name { get; init; }

    public required bool Private { get; init; }

    public required string DefaultBranch { get; init; }

    public required string FullName { get; init; }

    public required string LicenseName { get; init; }

    public string? Organization { get; init; } = null;

    public DateTimeOffset? PushedAt { get; init; } = null;

    public DateTimeOffset CreatedAt { get; init; }

    public DateTimeOffset UpdatedAt { get; init; }
}

[Serializable]
public sealed record GitHubSdkObjectStorageMetadata
{
    public GitHubSdkObjectStorageMetadata()
    {
        // Object initializers run after this body, so the value stays 100 only when the caller
        // leaves StorageProtocolType unset.
        StorageProtocolType = 100;
    }

    public required string Path { get; init; }

    public required long RepositoryId { get; init; }

    public int StorageProtocolType { get; init; }
}
