namespace Jalridex.Mddso.SourceCode.Models.Svn;

/// <summary>
/// Represents a repository within the source code domain.
/// </summary>
[Serializable]
public sealed record SvnRepository
{
    public required string Id { get; init; }

    public required string Name { get; init; }

    public DateTime? CreatedAt { get; init; }

    public DateTime? LastActivityAt { get; init; }

    /// <summary>
    /// Null means not set and is a separate state from false.
    /// </summary>
    public bool? EmptyRepo { get; init; }

    public bool IsSpecialRootRepository { get; init; }
}
