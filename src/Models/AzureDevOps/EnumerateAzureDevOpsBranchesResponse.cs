/*
 * RPC response carrying enumerated Azure DevOps branches, the default branch name and a total
 * count; all three must be set at initialization.
 */
using System.Collections.Generic;
using jalridex.mdss.eventbus.common;

namespace Jalridex.Mddso.SourceCode.Models.AzureDevOps;

[System.Serializable]
public sealed class EnumerateAzureDevOpsBranchesResponse: RpcResponse
{
    public required string DefaultBranch { get; init; }

    public required IEnumerable<AzureDevOpsBranch> Branches { get; init; }
    
    public required uint TotalBranches { get; init; }
}
