/*
 * Paginated RPC result that carries a list of SVN repositories.
 */
using Mddso.Common.RpcResponses;

namespace Jalridex.Mddso.SourceCode.Models.Svn;

[Serializable]
public class EnumerateSvnRepositoriesResponse : PaginationRpcResponse
{
    public IEnumerable<SvnRepository>? Repositories { get; init; }
}
