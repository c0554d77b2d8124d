/*
 * Returns fetched GitLab repositories as an RPC reply built on PaginationRpcResponse; the list may
 * be null.
 */
using Mddso.Common.RpcResponses;

namespace Jalridex.Mddso.SourceCode.Models.GitLab;

[Serializable]
public class EnumerateGitLabRepositoriesResponse : PaginationRpcResponse
{
    /// <summary> The fetched repositories. </summary>
    public IEnumerable<GitLabRepository>? Repositories { get; init; }
}
