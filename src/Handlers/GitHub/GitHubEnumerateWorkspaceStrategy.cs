/*
 * Implements the workspace-enumeration strategy for GitHub by logging and returning a successful
 * response with no resources, so callers see GitHub as having no workspaces rather than as
 * failing.
 */
using System;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Mddso.Common.RpcResponses;
using Mddso.Common.Services.Interfaces.ServiceSpecific;
using Mddso.Common.Services.Interfaces.ServiceSpecific.Strategies;

namespace Jalridex.Mddso.SourceCode.Handlers.GitHub
{
    // Github doesn't have workspaces
    internal class GitHubEnumerateWorkspaceStrategy : IEnumerateWorkspaceStrategy
    {
        private readonly ILogger<GitHubEnumerateWorkspaceStrategy> _logger;

        public GitHubEnumerateWorkspaceStrategy(ILogger<GitHubEnumerateWorkspaceStrategy> logger)
        {
            _logger = logger;
        }

        /// <summary>
        /// The credentials are never read and no remote call is made, so the returned task is
        /// already complete.
        /// </summary>
        public Task<EnumerateStorageResourcesResponse> EnumerateWorkspaces(CredentialsMessage credentialMessage) {
            _logger.LogInformation("GitHub does not support workspace enumeration");
            // An empty array rather than null lets callers iterate Resources directly.
            return Task.FromResult(new EnumerateStorageResourcesResponse
            {
                Result = jalridex.mdss.eventbus.common.RpcResponse.ResultType.Success,
                ResponseMessage = "GitHub does not support workspaces",
                Resources = Array.Empty<string>()
            });
        }
    }
}
