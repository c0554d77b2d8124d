using System.Text.Json.Serialization;

namespace Jalridex.Mddso.SourceCode.Models.Bitbucket;

#region Get Files and Folders

[Serializable]
public sealed record BitbucketDirectoryDetails
{
    public required string RepositoryId { get; init; }
    public required string Branch { get; init; }
    /// <summary>
    /// Unlike the other members, Path has a setter and can be reassigned after creation, which also
    /// changes that instance's record equality and hash.
    /// </summary>
    public required string Path { get; set; }
    public required string LinkSelf { get; init; }
}

#endregion

#region Repository(Project)

[Serializable]
public sealed record BitbucketRepository
{
    public required string Id { get; init; }
    public required string Name { get; init; }
    public required bool Private { get; init; }
    public required string DefaultBranch { get; init; }
    public required string FullName { get; init; }
    public DateTimeOffset CreatedAt { get; init; }
    public DateTimeOffset UpdatedAt { get; init; }
}

#endregion

#region Triton SDK Request Model Objects

/// <summary>
/// Represents the request model for object storage used by the Triton SDK.
/// </summary>
[Serializable]
public sealed record BitbucketSdkObjectStorageMetadata
{
    private const int BitbucketSdkProtocolType = 102;

    /// <summary>
    /// Create a new object
    /// </summary>
    public BitbucketSdkObjectStorageMetadata()
    {
        // The init accessor lets an object initializer replace this value, because initializers
        // run after the constructor; without one, every instance carries the fixed SDK protocol
        // type.
        StorageProtocolType = BitbucketSdkProtocolType;
    }

    /// <summary>
    /// The relative file path.
    /// </summary>
    public required string Path { get; init; }

    /// <summary>
    /// The commit hash.
    /// </summary>
    public required string CommitHash { get; init; }

    /// <summary>
    /// The link to the file in the repository.
    /// </summary>
    public required string LinkSelf { get; init; }

    /// <summary>
    /// The ID of the repository.
    /// </summary>
    public required string RepositoryId { get; init; }

    /// <summary>
    /// Integration type used in the TritonGW project logic.
    /// </summary>
    public int StorageProtocolType { get; init; }
}

#endregion
