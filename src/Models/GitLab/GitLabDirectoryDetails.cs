/*
 * Identifies a GitLab directory by repository id, branch and path. Hand-written record members
 * make equality and hashing cover the type plus the three strings, ToString list them, and a copy
 * constructor back `with`. Unlike the other two properties, Path has a setter, so changing it
 * changes the hash; an instance must not be mutated while it sits in a hashed set or serves as a
 * dictionary key.
 */
namespace Jalridex.Mddso.SourceCode.Models.GitLab;

using global::Mddso.Common.Models;

/// <summary>
/// The details of a GitLab directory.
/// </summary>
[Serializable]
public sealed record class GitLabDirectoryDetails
{
    public required string RepositoryId { get; init; }

    public required string Branch { get; init; }

    /// <summary>
    /// Settable, unlike RepositoryId and Branch, so callers can change the path after creation.
    /// </summary>
    public required string Path { get; set; }

    public GitLabDirectoryDetails()
    {
    }

    #region Generated code
    private System.Type EqualityContract => typeof(GitLabDirectoryDetails);

    public override string ToString()
    {
        System.Text.StringBuilder builder = new();
        builder.Append("GitLabDirectoryDetails");
        builder.Append(" { ");
        if (PrintMembers(builder))
        {
            builder.Append(' ');
        }

        builder.Append('}');
        return builder.ToString();
    }

    public override int GetHashCode()
    {
        // Folds type, RepositoryId, Branch and Path in that order, multiplying by -1521134295
        // before each addition; a null string contributes 0.
        return ((System.Collections.Generic.EqualityComparer<System.Type>.Default.GetHashCode(this.EqualityContract) * -1521134295 + global::System.Collections.Generic.EqualityComparer<string>.Default.GetHashCode(this.RepositoryId)) * -1521134295 + global::System.Collections.Generic.EqualityComparer<string>.Default.GetHashCode(this.Branch)) * -1521134295 + global::System.Collections.Generic.EqualityComparer<string>.Default.GetHashCode(this.Path);
    }

    public bool Equals(GitLabDirectoryDetails? other)
    {
        // Comparisons are ordinal and case-sensitive: branch "main" and "Main" give unequal
        // details.
        return (object)this == other || (other is not null && this.EqualityContract == other.EqualityContract && global::System.Collections.Generic.EqualityComparer<string>.Default.Equals(this.RepositoryId, other.RepositoryId) && global::System.Collections.Generic.EqualityComparer<string>.Default.Equals(this.Branch, other.Branch) && global::System.Collections.Generic.EqualityComparer<string>.Default.Equals(this.Path, other.Path));
    }

    /// <summary>
    /// Lets this constructor satisfy the required members itself, so `with` needs no object
    /// initializer.
    /// </summary>
    [System.Diagnostics.CodeAnalysis.SetsRequiredMembers]
    private GitLabDirectoryDetails(GitLabDirectoryDetails original)
    {
        this.RepositoryId = original.RepositoryId;
        this.Branch = original.Branch;
        this.Path = original.Path;
    }

    private bool PrintMembers(System.Text.StringBuilder builder)
    {
        builder.Append("RepositoryId = ");
        builder.Append((object?)this.RepositoryId);
        builder.Append(", Branch = ");
        builder.Append((object?)this.Branch);
        builder.Append(", Path = ");
        builder.Append((object?)this.Path);
        return true;
    }
    #endregion
}
