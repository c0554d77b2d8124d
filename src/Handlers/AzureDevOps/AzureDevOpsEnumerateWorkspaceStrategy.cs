/*
 * Lists the names of the Azure DevOps projects visible to a set of credentials and returns them as
 * an enumeration response. Results fall into three grades. The wrong credentials type gives Error.
 * A successful call that finds no projects gives Success with an empty list. Any exception gives
 * Failure, with the exception's message in the response text.
 */
using Microsoft.Extensions.Logging;
using Mddso.Common.Extensions;
using Mddso.Common.RpcResponses;
using Mddso.Common.Services.Interfaces.ServiceSpecific;
using Mddso.Common.Services.Interfaces.ServiceSpecific.Strategies;
using jalridex.mdss.eventbus.common;
using Jalridex.Mddso.SourceCode.Factories.AzureDevOps;
using Jalridex.Mddso.SourceCode.Models.AzureDevOps;

namespace Jalridex.Mddso.SourceCode.Handlers.AzureDevOps;

internal class AzureDevOpsEnumerateWorkspaceStrategy : IEnumerateWorkspaceStrategy
{
    private readonly IAzureDevOpsClientFactory _azureDevOpsClientFactory;
    private readonly ILogger<AzureDevOpsEnumerateWorkspaceStrategy> _logger;

    public AzureDevOpsEnumerateWorkspaceStrategy(
        IAzureDevOpsClientFactory azureDevOpsClientFactory,
        ILogger<AzureDevOpsEnumerateWorkspaceStrategy> logger)
    {
        _azureDevOpsClientFactory = azureDevOpsClientFactory;
        _logger = logger;
    }
    
    public async Task<EnumerateStorageResourcesResponse> EnumerateWorkspaces(CredentialsMessage credentialMessage)
    {
        // The type check sits outside the try, so mismatched credentials are reported as Error
        // before any client is built.
        if (credentialMessage is not AzureDevOpsCredentialsMessage azureDevOpsCredentials)
        {
            _logger.LogError("Invalid credentials type for Azure DevOps workspace enumeration");
            return new EnumerateStorageResourcesResponse
            {
                Result = RpcResponse.ResultType.Error,
                ResponseMessage = "Invalid credentials type for Azure DevOps",
                Resources = []
            };
        }
        
        try
        {
            var azureDevOpsClient = _azureDevOpsClientFactory.CreateClient(azureDevOpsCredentials);
            var projects = await azureDevOpsClient.GetProjects();
        
            // A null or empty project list still counts as a success, so an empty resource list
            // does not by itself mean the call failed.
            if (projects is null || projects.Count == 0)
            {
                return new EnumerateStorageResourcesResponse
                {
                    Result = RpcResponse.ResultType.Success,
                    ResponseMessage = "No projects found",
                    Resources = []
                };
            }
            
            var result = new EnumerateStorageResourcesResponse
            {
                Result = RpcResponse.ResultType.Success,
                ResponseMessage = "Azure DevOps projects enumerated successfully"
            };
            // Only the project names are kept, in the order GetProjects returned them, and
            // duplicate names are kept as they are.
            result.Resources = [.. projects.Select(p => p.Name)];

            return result;
        }
        catch (Exception ex)
        {
            // Exceptions from both client creation and the project request end up here, and the
            // exception message is copied into the response.
            _logger.LogError(ex, "Unexpected error occurred when enumerating Azure DevOps projects");

            return new EnumerateStorageResourcesResponse
            {
                Result = RpcResponse.ResultType.Failure,
                ResponseMessage = $"Unexpected error occurred when enumerating Azure DevOps projects. Error: {ex.Message}",
                Resources = []
            };
        }
    }
}
