/*
 * Answers Gitea workspace-enumeration requests with a logged, already-completed failure response
 * that holds no resources.
 */
using Microsoft.Extensions.Logging;
using Mddso.Common.RpcResponses;
using Mddso.Common.Services.Interfaces.ServiceSpecific;
using Mddso.Common.Services.Interfaces.ServiceSpecific.Strategies;
using jalridex.mdss.eventbus.common;
using System.Threading.Tasks;

namespace Jalridex.Mddso.SourceCode.Handlers.Gitea
{
    class GiteaEnumerateWorkspaceStrategy : IEnumerateWorkspaceStrategy
    {
        private ILogger<GiteaEnumerateWorkspaceStrategy> _logger;

        public GiteaEnumerateWorkspaceStrategy(ILogger<GiteaEnumerateWorkspaceStrategy> logger)
        {
            _logger = logger;
        }

        /// <summary>
        /// The credentials argument is never read, so every call gets the same reply.
        /// </summary>
        public Task<EnumerateStorageResourcesResponse> EnumerateWorkspaces(CredentialsMessage credentialMessage)
        {
            _logger.LogInformation("Gitea does not support workspace enumeration");
            // Task.FromResult is used because no asynchronous work happens, and Resources is set
            // to an empty array rather than null.
            return Task.FromResult(new EnumerateStorageResourcesResponse
            {
                Result = RpcResponse.ResultType.Failure,
                ResponseMessage = "Gitea does not support workspaces",
                Resources = new string[0]
            });
        }
    }
}
