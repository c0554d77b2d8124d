/*
 * These are the records that System.Text.Json fills from Bitbucket Cloud API responses, with
 * JsonPropertyName mapping the snake_case fields. Nested objects and lists default to empty
 * instances, so a field absent from the response leaves an empty value in place of null.
 */
using System.Text.Json.Serialization;

namespace Jalridex.Mddso.SourceCode.Models.Bitbucket.Client.Bitbucket_Cloud;

/// <summary>
/// A page of the Cloud REST API: values with the absolute address of the next page, if any.
/// </summary>
public sealed record BitbucketCloudResponse<T>
{
    /// <summary>
    /// Defaults to an empty list, so a page without values adds nothing when its entries are
    /// appended.
    /// </summary>
    public List<T> Values { get; init; } = [];
    /// <summary>
    /// Null or empty on the last page, which is where GetWorkspaces stops.
    /// </summary>
    public string? Next { get; init; }
}

public sealed record BitbucketCloudPage
{
    public List<BitbucketCloudRepository>? Repositories { get; init; }
    public bool IsLastPage { get; init; }
}

public sealed record BitbucketCloudRepository
{
    [JsonPropertyName("full_name")]
    public string FullName { get; init; } = string.Empty;
    public string? Slug { get; init; }
    public string? Description { get; init; }

    [JsonPropertyName("is_private")]
    public bool IsPrivate { get; init; }

    [JsonPropertyName("created_on")]
    public DateTimeOffset? CreatedOn { get; init; }

    [JsonPropertyName("updated_on")]
    public DateTimeOffset? UpdatedOn { get; init; }
    public long? Size { get; init; }

    /// <summary>
    /// Only the name of the main branch is read.
    /// </summary>
    [JsonPropertyName("mainbranch")]
    public BitbucketCloudNamed? MainBranch { get; init; }
    public BitbucketCloudWorkspace Workspace { get; init; } = new();
    public BitbucketCloudProject Project { get; init; } = new();
}

public sealed record BitbucketCloudNamed
{
    public string Name { get; init; } = string.Empty;
}

public sealed record BitbucketCloudWorkspace
{
    public string Name { get; init; } = string.Empty;
    public string Slug { get; init; } = string.Empty;
    public string Uuid { get; init; } = string.Empty;
}

/// <summary>
/// One entry of GET 2.0/user/workspaces.
/// </summary>
public sealed record BitbucketCloudWorkspaceAccess
{
    public BitbucketCloudWorkspace Workspace { get; init; } = new();
}

public sealed record BitbucketCloudProject
{
    public string Name { get; init; } = string.Empty;
    public string Key { get; init; } = string.Empty;
    public string Uuid { get; init; } = string.Empty;
    public string Type { get; init; } = string.Empty;
}

public sealed record BitbucketCloudBranch
{
    public string Name { get; init; } = string.Empty;
    public BitbucketCloudCommit Target { get; init; } = new();
}

public sealed record BitbucketCloudCommit
{
    public string Hash { get; init; } = string.Empty;
    /// <summary>
    /// Left at the DateTimeOffset default when the response has no date.
    /// </summary>
    public DateTimeOffset Date { get; init; }
}

/// <summary>
/// Has no Next field, so only the first page of commits is read.
/// </summary>
public sealed record BitbucketCloudCommitsResponse
{
    public List<BitbucketCloudCommit> Values { get; init; } = [];
}

/// <summary>
/// One entry of a src listing; Type is commit_file or commit_directory, and links.self is the
/// raw content of a file.
/// </summary>
public sealed record BitbucketCloudRepositoryContent
{
    public string Path { get; init; } = string.Empty;
    public string Type { get; init; } = string.Empty;
    /// <summary>
    /// Null when absent; the client maps that to 0.
    /// </summary>
    public long? Size { get; init; }
    public BitbucketCloudCommit Commit { get; init; } = new();
    public BitbucketCloudLinks Links { get; init; } = new();
}

public sealed record BitbucketCloudLinks
{
    public BitbucketCloudLink Self { get; init; } = new();
}

public sealed record BitbucketCloudLink
{
    public string Href { get; init; } = string.Empty;
}
