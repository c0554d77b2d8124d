namespace Jalridex.Mddso.SourceCode.Models.GitLab;

using jalridex.mdss.eventbus.common;

/// <summary>
/// Branches may be null, and TotalBranches is 0 when not set.
/// </summary>
[Serializable]
public class EnumerateGitLabBranchesResponse : RpcResponse
{
    /// <summary> The default branch name. </summary>
    public string? DefaultBranch { get; init; }

    /// <summary> A collection of available GitLab branches. </summary>
    public IEnumerable<GitLabBranch>? Branches { get; init; }

    /// <summary> The total number of branches available. </summary>
    public uint TotalBranches { get; init; }
}
