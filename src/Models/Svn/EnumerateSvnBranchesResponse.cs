/*
 * Result of an SVN branch listing RPC: the default branch name, the branches found as name and
 * path pairs, and a total count.
 */
using System.Diagnostics.CodeAnalysis;
using jalridex.mdss.eventbus.common;

namespace Jalridex.Mddso.SourceCode.Models.Svn;

public sealed class EnumerateSvnBranchesResponse : RpcResponse
{
    public string? DefaultBranch { get; init; }
    public IEnumerable<SvnBranch>? Branches { get; init; }
    public uint TotalBranches { get; init; }
}

[ExcludeFromCodeCoverage]
[Serializable]
public sealed record SvnBranch
{
    public required string Name { get; init; }
    public required string Path { get; init; }
}
