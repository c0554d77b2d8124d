/*
 * RPC response carrying Azure DevOps repositories alongside the pagination fields inherited from
 * PaginationRpcResponse; Repositories is optional at initialization.
 */
using System.Collections.Generic;
using Mddso.Common.RpcResponses;
using jalridex.mdss.eventbus.common;

namespace Jalridex.Mddso.SourceCode.Models.AzureDevOps;

[System.Serializable]
public sealed class EnumerateAzureDevOpsRepositoriesResponse: PaginationRpcResponse
{
    public IEnumerable<AzureDevOpsRepository> Repositories { get; init; }
}
