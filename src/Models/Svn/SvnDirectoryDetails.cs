/*
 * Points at a directory inside one SVN repository branch; unlike the other two members, Path can
 * be reassigned after creation.
 */
using System.Diagnostics.CodeAnalysis;

namespace Jalridex.Mddso.SourceCode.Models.Svn;

[Serializable]
[ExcludeFromCodeCoverage]
public sealed record SvnDirectoryDetails
{
    public required string RepositoryId { get; init; }
    public required string Branch { get; init; }
    public required string Path { get; set; }
}
