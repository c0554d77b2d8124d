/*
 * Checks Azure DevOps credentials by building a client and fetching the project list, and reports
 * the outcome as a test-connection response. TestConnection screens the request first and then
 * hands off to ValidateAzureDevOpsCredentials. That method turns any failure of the client call
 * into false, so the result shows up as Error rather than Failure. Failure is left for exceptions
 * that escape, such as a cancellation noticed at the start of validation.
 */
using Microsoft.Extensions.Logging;
using Mddso.Common.Services.Interfaces.ServiceSpecific.Strategies;
using jalridex.mdss.eventbus.common;
using Jalridex.Mddso.SourceCode.Factories.AzureDevOps;
using Jalridex.Mddso.SourceCode.Models.AzureDevOps;

namespace Jalridex.Mddso.SourceCode.Handlers.AzureDevOps;

internal class AzureDevOpsTestConnectionStrategy : ITestConnectionStrategy
{
    private readonly IAzureDevOpsClientFactory _azureDevOpsClientFactory;
    private readonly ILogger<AzureDevOpsTestConnectionStrategy> _logger;

    public AzureDevOpsTestConnectionStrategy(
        IAzureDevOpsClientFactory azureDevOpsClientFactory,
        ILogger<AzureDevOpsTestConnectionStrategy> logger)
    {
        _azureDevOpsClientFactory = azureDevOpsClientFactory;
        _logger = logger;
    }

    public async Task<TestConnectionCommandResponse> TestConnection(TestConnectionCommandRequest request, CancellationToken cancellationToken)
    {
        // This runs before the try, so a cancelled token throws straight out to the caller.
        cancellationToken.ThrowIfCancellationRequested();

        if (request.Credentials is not AzureDevOpsCredentialsMessage azureDevOpsCredentials)
        {
            _logger.LogError("Invalid credentials type for Azure DevOps");
            return new TestConnectionCommandResponse
            {
                Result = RpcResponse.ResultType.Error,
                ResponseMessage = "Invalid credentials type for Azure DevOps"
            };
        }
        
        try
        {
            // The Service value is not used after this check, but a missing value alone stops
            // validation.
            if (request.Service is null)
            {
                _logger.LogError("Could not retrieve Service name based on the given credentials during connection update");
                return new TestConnectionCommandResponse
                {
                    Result = RpcResponse.ResultType.Error,
                    ResponseMessage = "Could not retrieve Service name based on the given credentials during connection update"
                };
            }

            var isConnectionValid = await ValidateAzureDevOpsCredentials(azureDevOpsCredentials, cancellationToken);
            // A valid connection gets no ResponseMessage, and an invalid one gets Error, also
            // without a message.
            return new TestConnectionCommandResponse
            {
                Result = isConnectionValid ? RpcResponse.ResultType.Success : RpcResponse.ResultType.Error
            };
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Unexpected error occurred when trying to validate Azure DevOps service credentials.");
            return new TestConnectionCommandResponse
            {
                Result = RpcResponse.ResultType.Failure,
                ResponseMessage = "Unexpected error occurred when trying to validate Azure DevOps service credentials. Error: " + e.Message
            };
        }
    }

    /// <summary>
    /// Returns true only if the account can see at least one project, so valid credentials with no
    /// visible projects count as invalid.
    /// </summary>
    private async Task<bool> ValidateAzureDevOpsCredentials(AzureDevOpsCredentialsMessage azureDevOpsCredentials, CancellationToken cancellationToken)
    {
        // This check sits before the inner try, so a cancelled token throws to TestConnection's
        // catch and yields Failure instead of false.
        cancellationToken.ThrowIfCancellationRequested();

        try
        {
            var azureDevOpsClient = _azureDevOpsClientFactory.CreateClient(azureDevOpsCredentials, cancellationToken);
            var projects = await azureDevOpsClient.GetProjects(cancellationToken);
            return projects.Count > 0;
        }
        catch (Exception e)
        {
            // Any exception here, including one raised by cancellation during GetProjects, is
            // logged as invalid or expired credentials and produces false.
            _logger.LogError(e, "Given Azure DevOps credentials are not valid or expired!");
            return false;
        }
    }
}
