namespace Jalridex.Mddso.SourceCode.Models.Bitbucket;

/// <summary>
/// One entry of a repository listing, as both Bitbucket editions give it to the discovery.
/// </summary>
public sealed record BitbucketClientRepositoryContent
{
    public string Name { get; init; } = string.Empty;
    public string Hash { get; init; } = string.Empty;
    public string? Path { get; init; }
    public BitbucketObjectTypes ObjType { get; init; }
    public long Size { get; init; }

    /// <summary>
    /// The absolute address the file's raw content is downloaded from.
    /// </summary>
    public string ContentLink { get; init; } = string.Empty;

    public DateTime CreatedAt { get; init; }
}
