/*
 * RPC response carrying Azure DevOps project names; Projects is not marked required, so it may be
 * left null.
 */
using System.Collections.Generic;
using jalridex.mdss.eventbus.common;

namespace Jalridex.Mddso.SourceCode.Models.AzureDevOps;

[System.Serializable]
public sealed class EnumerateAzureDevOpsProjectsResponse: RpcResponse
{
    /// <summary>
    /// Enumerable of project names. 
    /// </summary>
    public IEnumerable<string> Projects { get; init; }
}
