/*
 * Paged RPC response carrying Bitbucket repositories; Repositories is null unless set in an
 * initializer.
 */
using Mddso.Common.RpcResponses;

namespace Jalridex.Mddso.SourceCode.Models.Bitbucket;

public sealed class EnumerateBitbucketRepositoriesResponse : PaginationRpcResponse
{
    public IEnumerable<BitbucketRepository> Repositories { get; init; } = default!;
}
