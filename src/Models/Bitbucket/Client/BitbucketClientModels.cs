namespace Jalridex.Mddso.SourceCode.Models.Bitbucket.Client;

/// <summary>
/// A page of repositories of either edition. NextCursor is the host's offset of the next page,
/// where the host gives one.
/// </summary>
public sealed record BitbucketClientPage
{
    public List<BitbucketClientRepository>? Repositories { get; init; }
    public bool IsLastPage { get; init; }
    public int? NextCursor { get; init; }
}

public sealed record BitbucketClientRepository
{
    /// <summary>
    /// The base64 form of the repository's identity, which GetIdentity reads back.
    /// </summary>
    public string Id { get; init; } = string.Empty;
    public string Name { get; init; } = string.Empty;
    public string? Slug { get; init; }
    public string FullName { get; init; } = string.Empty;
    public string? Description { get; init; }
    public BitbucketClientWorkspace? ParentWorkspace { get; init; }
    public BitbucketClientProject? ParentBitbucketClientProject { get; init; }
    public bool IsPrivate { get; init; }
    public DateTimeOffset? CreatedOn { get; init; }
    public DateTimeOffset? UpdatedOn { get; init; }
    public string DefaultBranch { get; init; } = string.Empty;
    public long? Size { get; init; }
}

public sealed record BitbucketClientProject
{
    public string Name { get; init; } = string.Empty;
    public string Key { get; init; } = string.Empty;
    public string Uuid { get; init; } = string.Empty;
    public string Type { get; init; } = string.Empty;
    public bool IsPrivate { get; init; }
    public bool? HasPubliclyVisibleRepos { get; init; }
}

public sealed record BitbucketClientWorkspace
{
    public string Name { get; init; } = string.Empty;
    public string Slug { get; init; } = string.Empty;
    public string Uuid { get; init; } = string.Empty;
}

public sealed record BitbucketClientBranch
{
    public string Name { get; init; } = string.Empty;
    public string CommitSha { get; init; } = string.Empty;
}
