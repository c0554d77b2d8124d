/*
 * Answers GitLab workspace-enumeration requests with a fixed Error response and no resources,
 * logging each request at Information level. The credentials passed in are never read, and no
 * external call is made.
 */
using Microsoft.Extensions.Logging;
using Mddso.Common.RpcResponses;
using Mddso.Common.Services.Interfaces.ServiceSpecific;
using Mddso.Common.Services.Interfaces.ServiceSpecific.Strategies;
using jalridex.mdss.eventbus.common;

namespace Jalridex.Mddso.SourceCode.Handlers.GitLab
{
    internal class GitLabEnumerateWorkspaceStrategy : IEnumerateWorkspaceStrategy
    {
        private readonly ILogger<GitLabEnumerateWorkspaceStrategy> _logger;

        /// <summary>
        /// The logger is stored as given and is the class's only state.
        /// </summary>
        public GitLabEnumerateWorkspaceStrategy(ILogger<GitLabEnumerateWorkspaceStrategy> logger)
        {
            _logger = logger;
        }

        /// <summary>
        /// The credentials argument is unused, so a null or invalid credential message gets the
        /// same Error response.
        /// </summary>
        public Task<EnumerateStorageResourcesResponse> EnumerateWorkspaces(CredentialsMessage credentialMessage)
        {
            _logger.LogInformation("GitLab does not support workspace enumeration");
            // Completes synchronously with Error; Resources is an empty array rather than
            // null, so callers can iterate it without a null check.
            return Task.FromResult(new EnumerateStorageResourcesResponse()
            {
                Result = RpcResponse.ResultType.Error,
                ResponseMessage = "GitLab does not support workspaces",
                Resources = Array.Empty<string>()
            });
        }
    }
}
