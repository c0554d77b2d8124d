/*
 * One SVN file entry with a name, a path, and an optional size and timestamps.
 */
namespace Jalridex.Mddso.SourceCode.Models.Svn;

[Serializable]
public sealed class SvnFile
{
    public required string Name { get; init; }
    public required string Path { get; init; }
    public long? Size { get; init; }
    public DateTime? CreatedAt { get; init; }
    public DateTime? LastModified { get; init; }
}
