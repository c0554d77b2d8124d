using Mddso.Common.RpcResponses;

namespace Jalridex.Mddso.SourceCode.Models.Gitea;

/// <summary>
/// RPC reply for listing Gitea repositories; paging data comes from PaginationRpcResponse.
/// </summary>
[Serializable]
public sealed class EnumerateGiteaRepositoriesResponse : PaginationRpcResponse
{
    public IEnumerable<GiteaRepository> Repositories { get; init; } = [];
}
