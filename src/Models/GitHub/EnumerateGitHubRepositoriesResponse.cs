/*
 * Carries one page of GitHub repositories on top of PaginationRpcResponse; Repositories defaults
 * to an empty sequence.
 */
using Mddso.Common.RpcResponses;

namespace Jalridex.Mddso.SourceCode.Models.GitHub;

public sealed class EnumerateGitHubRepositoriesResponse : PaginationRpcResponse
{
    public IEnumerable<GitHubRepository> Repositories { get; init; } = [];
}
