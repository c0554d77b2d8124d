/*
 * Answers workspace enumeration for SVN without contacting any server: it logs an informational
 * message and returns an already completed success response carrying no resources.
 */
using Microsoft.Extensions.Logging;
using Mddso.Common.RpcResponses;
using Mddso.Common.Services.Interfaces.ServiceSpecific;
using Mddso.Common.Services.Interfaces.ServiceSpecific.Strategies;
using static jalridex.mdss.eventbus.common.RpcResponse;

namespace Jalridex.Mddso.SourceCode.Handlers.Svn;

/// <summary>
/// SVN has no concept of workspaces, return empty list
/// </summary>
class SvnEnumerateWorkspaceStrategy : IEnumerateWorkspaceStrategy
{
    readonly ILogger<SvnEnumerateWorkspaceStrategy> _logger;

    public SvnEnumerateWorkspaceStrategy(ILogger<SvnEnumerateWorkspaceStrategy> logger)
    {
        _logger = logger;
    }
    
    /// <summary>
    /// The credentials argument is ignored, so every call yields the same result regardless of
    /// input.
    /// </summary>
    public Task<EnumerateStorageResourcesResponse> EnumerateWorkspaces(CredentialsMessage credentialMessage)
    {
        _logger.LogInformation("SVN does not support workspace enumeration");
        return Task.FromResult(new EnumerateStorageResourcesResponse()
        {
            Result = ResultType.Success,
            ResponseMessage = "SVN does not support workspaces",
            Resources = Array.Empty<string>()
        });
    }
}
