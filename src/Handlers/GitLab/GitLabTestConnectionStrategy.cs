/*
 * Checks whether stored GitLab credentials still work by asking the GitLab API for the projects
 * the token's user belongs to. TestConnection requires a service on the request, then calls
 * ValidateGitLabCredentials, which accepts only personal-token credentials, builds the projects
 * URL and hands it to the pagination helper. Wrong credential types, helper exceptions and empty
 * results all map to Failure, while exceptions escaping the validation path map to Error.
 */
using Microsoft.Extensions.Logging;
using Mddso.Common.RpcResponses;
using Mddso.Common.Services.Interfaces.ServiceSpecific;
using Mddso.Common.Services.Interfaces.ServiceSpecific.Strategies;
using jalridex.mdss.eventbus.common;
using Jalridex.Mddso.SourceCode.Helpers.GitLab;
using Jalridex.Mddso.SourceCode.Models.GitLab;

namespace Jalridex.Mddso.SourceCode.Handlers.GitLab
{
    internal class GitLabTestConnectionStrategy : ITestConnectionStrategy
    {
        private readonly IGitLabPaginationHelper _gitLabPaginationHelper;
        private readonly ILogger<GitLabTestConnectionStrategy> _logger;
        public GitLabTestConnectionStrategy(
            IGitLabPaginationHelper gitLabPaginationHelper, 
            ILogger<GitLabTestConnectionStrategy> logger)
        {
            _gitLabPaginationHelper = gitLabPaginationHelper;
            _logger = logger;
        }
        public async Task<TestConnectionCommandResponse> TestConnection(
            TestConnectionCommandRequest request,
            CancellationToken cancellationToken)
        {
            // This check is outside the try, so a token already cancelled on entry throws to the
            // caller. The check at the start of ValidateGitLabCredentials is inside the try, so a
            // cancellation there becomes an Error response instead.
            cancellationToken.ThrowIfCancellationRequested();

            try
            {

                if (request.Service == null)
                {
                    _logger.LogError("Could not retrieve Service name based on the given credentials during connection update");
                    return new TestConnectionCommandResponse
                    {
                        Result = RpcResponse.ResultType.Failure,
                        ResponseMessage = $"Could not retrieve Service name based on the given credentials during connection update"
                    };
                }

                // A reachable GitLab that returns no projects also yields Failure here, not Error.
                var isConnectionOk = await ValidateGitLabCredentials(request.Credentials, cancellationToken);

                return new TestConnectionCommandResponse
                {
                    Result = isConnectionOk ? RpcResponse.ResultType.Success : RpcResponse.ResultType.Failure
                };
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Unexpected error occured when trying to validate GitLab service credentials.");
                return new TestConnectionCommandResponse
                {
                    Result = RpcResponse.ResultType.Error,
                    ResponseMessage = $"Unexpected error occured when trying to validate GitLab service credentials. Error: {ex.Message}"
                };
            }
        }
        /// <summary>
        /// This method returns false rather than throwing for a wrong credential type, an empty
        /// result or any exception from the helper, so each of these reaches the caller as Failure.
        /// </summary>
        private async Task<bool> ValidateGitLabCredentials(
            CredentialsMessage gitLabCredentials,
            CancellationToken cancellationToken)
        {

            cancellationToken.ThrowIfCancellationRequested();
            
            if (gitLabCredentials is not GitLabPersonalTokenCredentialsMessage credentials)
            {
                _logger.LogError("Invalid credentials type for GitLab");
                return false;
            }

            // A null or empty domain falls back to the gitlab.com default. Because the API path is
            // appended with no separator, a custom domain must end with a slash as the default
            // does.
            var gitLabDomain = string.IsNullOrEmpty(credentials.Domain) ? "https://gitlab.com/" : credentials.Domain;
            // membership=true limits results to projects the token's user belongs to, and the
            // empty search term filters nothing.
            var getProjectsUrl = $"{gitLabDomain}api/v4/projects?membership=true&search=";

            try
            {
                var gitLabRepositoriesResponse = await _gitLabPaginationHelper.GetAllProjects(getProjectsUrl, credentials.AccessToken, cancellationToken);

                // A null list counts as not connected, the same as an empty one.
                return gitLabRepositoriesResponse != null && gitLabRepositoriesResponse.Count > 0;
            }
            catch (Exception ex)
            {
                // Any exception from the helper is logged and treated as invalid credentials, so
                // it surfaces as Failure rather than Error.
                _logger.LogError(ex, "Given GitLab credentials for update the connection expired or are not valid!");
                return false;
            }
        }
    }
}
