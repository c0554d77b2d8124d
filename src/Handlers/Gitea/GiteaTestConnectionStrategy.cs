/*
 * Tests whether a set of Gitea credentials can be used. TestConnection first checks that the
 * credentials are Gitea ones and that the request names a service. It then calls
 * ValidateGiteaCredentials, which builds a client and asks for the first page of repositories with
 * a page size of one. The connection counts as valid only if that page contains a repository.
 * Failed checks and rejected credentials give Error, and unexpected exceptions outside the
 * validation give Failure.
 */
using Microsoft.Extensions.Logging;
using Mddso.Common.Services.Interfaces.ServiceSpecific.Strategies;
using jalridex.mdss.eventbus.common;
using Jalridex.Mddso.SourceCode.Factories.Gitea;
using Jalridex.Mddso.SourceCode.Handlers;
using Jalridex.Mddso.SourceCode.Models.Gitea;

namespace Jalridex.Mddso.SourceCode.Handlers.Gitea
{
    internal class GiteaTestConnectionStrategy : ITestConnectionStrategy
    {
        private readonly IGiteaClientFactory _giteaClientFactory;
        private readonly ILogger<GiteaTestConnectionStrategy> _logger;

        public GiteaTestConnectionStrategy(
            IGiteaClientFactory giteaClientFactory,
            ILogger<GiteaTestConnectionStrategy> logger)
        {
            _giteaClientFactory = giteaClientFactory;
            _logger = logger;
        }

        public async Task<TestConnectionCommandResponse> TestConnection(TestConnectionCommandRequest request, CancellationToken cancellationToken)
        {
            // Cancellation is checked before the try, so it propagates to the caller instead of
            // becoming a Failure response.
            cancellationToken.ThrowIfCancellationRequested();

            if (request.Credentials is not GiteaCredentialsMessage giteaCredentials)
            {
                _logger.LogError("Invalid credentials type for Gitea");
                return new()
                {
                    Result = RpcResponse.ResultType.Error,
                    ResponseMessage = "Invalid credentials type for Gitea"
                };
            }

            try
            {
                // Service is only checked for null here and is not passed on to the validation.
                if(request.Service is null)
                {
                    _logger.LogError("Could not retrieve Service name based on the given credentials during connection update");
                    return new()
                    {
                        Result = RpcResponse.ResultType.Error,
                        ResponseMessage = "Could not retrieve Service name based on the given credentials during connection update"
                    };
                }

                // ValidateGiteaCredentials swallows its own exceptions and returns false. Client
                // errors therefore arrive here as an Error result with the invalid-credentials
                // message, not as Failure.
                var validationResult = await ValidateGiteaCredentials(giteaCredentials, cancellationToken);

                return new()
                {
                    Result = validationResult ? RpcResponse.ResultType.Success : RpcResponse.ResultType.Error,
                    ResponseMessage = validationResult ? null : "Given Gitea credentials are not valid or expired!"
                };
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Unexpected error occurred when trying to validate Gitea service credentials.");
                return new()
                {
                    Result = RpcResponse.ResultType.Failure,
                    ResponseMessage = $"Unexpected error occurred when trying to validate Gitea service credentials. Error: {ex.Message}"
                };
            }
        }

        /// <summary>
        /// Returns true only when the probe request succeeds and returns at least one repository.
        /// Any exception inside the try, including a cancellation during the request, yields false.
        /// </summary>
        private async Task<bool> ValidateGiteaCredentials(GiteaCredentialsMessage giteaCredentials, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            try
            {
                var client = _giteaClientFactory.CreateClient(giteaCredentials, cancellationToken);

                // Asking for page 1 with a page size of 1 keeps the probe to the smallest possible
                // request.
                var repositories = await client.GetRepositoriesPage(new()
                {
                    Page = 1,
                    PageSize = 1
                }, null, cancellationToken);

                // An account whose credentials work but which can see no repositories also yields
                // false, so it is reported as invalid or expired.
                return repositories.Repositories.Count > 0;
            }
            catch (Exception ex)
            {
                // The error is logged here because the caller only receives false and never sees
                // the exception.
                _logger.LogError(ex, "Given Gitea credentials are not valid or expired!");
                return false;
            }
        }
    }
}
