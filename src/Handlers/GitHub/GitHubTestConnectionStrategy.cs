/*
 * Checks whether a credentials message can reach GitHub by asking it to list at most one
 * repository, and reports Success, Failure or Error. TestConnection maps the boolean from
 * ValidateGitHubCredentials to Success or Failure, and turns any exception that escapes validation
 * into Error with its message. Validation returns false for non-GitHub credentials, an empty
 * listing or most API exceptions. Cancellation and HttpRequestException pass out of validation and
 * so end as Error.
 */
using Microsoft.Extensions.Logging;
using Mddso.Common.Services.Interfaces.ServiceSpecific;
using Mddso.Common.Services.Interfaces.ServiceSpecific.Strategies;
using Octokit;
using Jalridex.Mddso.SourceCode.Exceptions.GitHub;
using Jalridex.Mddso.SourceCode.Factories.GitHub;
using Jalridex.Mddso.SourceCode.Models.GitHub;
using System;
using System.Threading;
using System.Threading.Tasks;
using jalridex.mdss.eventbus.common;

namespace Jalridex.Mddso.SourceCode.Handlers.GitHub
{
    internal class GitHubTestConnectionStrategy : ITestConnectionStrategy
    {
        private readonly IGitHubClientFactory _gitHubClientFactory;
        private readonly ILogger<GitHubTestConnectionStrategy> _logger;

        public GitHubTestConnectionStrategy(IGitHubClientFactory gitHubClientFactory, ILogger<GitHubTestConnectionStrategy> logger)
        {
            _gitHubClientFactory = gitHubClientFactory;
            _logger = logger;
        }

        public async Task<TestConnectionCommandResponse> TestConnection(TestConnectionCommandRequest request, CancellationToken cancellationToken)
        {
            // Only a token cancelled before the call throws to the caller. A cancellation raised
            // later inside the try is caught below and reported as Error.
            cancellationToken.ThrowIfCancellationRequested();

            try
            {
                bool isValid = await ValidateGitHubCredentials(request.Credentials, cancellationToken);

                return new TestConnectionCommandResponse
                {
                    Result = isValid ? RpcResponse.ResultType.Success : RpcResponse.ResultType.Failure
                };
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Unexpected error occurred when trying to validate GitHub service credentials");
                return new TestConnectionCommandResponse
                {
                    Result = RpcResponse.ResultType.Error,
                    ResponseMessage = $"Unexpected error occured when trying to validate GitHub service credentials. Error: {ex.Message}"
                };
            }
        }

        private async Task<bool> ValidateGitHubCredentials(CredentialsMessage credentialsMessage, CancellationToken cancellationToken)
        {
            // Credentials of any other type give false, so the caller reports Failure without a
            // client being built.
            if (credentialsMessage is not GitHubCredentialsMessage gitHubCredentialsMessage)
            {
                return false;
            }

            var gitHubClient = _gitHubClientFactory.CreateGitHubClient(gitHubCredentialsMessage, cancellationToken);

            // One page of size one is enough to learn whether any repository is visible, and keeps
            // the probe to a single small request.
            var apiOptions = new ApiOptions
            {
                StartPage = 1,
                PageCount = 1,
                PageSize = 1
            };

            try
            {
                // The credentials type picks the listing: repositories of the authenticated user
                // for a personal token, or repositories of the current installation for a GitHub
                // App.
                var repositories = gitHubCredentialsMessage.CredentialsType switch
                {
                    CredentialsType.PersonalToken => await gitHubClient.Repository.GetAllForCurrent(apiOptions),
                    CredentialsType.GitHubApp => (await gitHubClient.GitHubApps.Installation.GetAllRepositoriesForCurrent(apiOptions)).Repositories,
                    _ => throw new GitHubHandlerException("Invalid Github credentials type!")
                };
                // Credentials that authenticate but can see no repository still count as invalid.
                return repositories is not null && repositories.Count > 0;
            }
            catch (Exception ex) when (ex is not OperationCanceledException and not HttpRequestException)
            {
                // The unknown-type exception thrown above is caught here too, so it ends as false
                // and not as an Error response. A cancellation or a network failure is no verdict
                // on the credentials and goes on to the caller.
                _logger.LogError(ex, "Given GitHub credentials for update the connection expired or are not valid!");
                return false;
            }
        }
    }
}
