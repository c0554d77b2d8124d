/*
 * Converts a JSON credentials node into a typed credentials message for the given protocol, picks
 * the workspace-enumeration strategy for that protocol, and returns that strategy's list of
 * storage resources. If the credentials cannot be deserialized, the method returns a Failure
 * response with no resources. If deserialization, strategy resolution or enumeration throws, the
 * exception is logged and returned as an Error response, so those faults reach the caller as a
 * response object.
 */
using System.Text.Json.Nodes;
using Mddso.Common.Models;
using Mddso.Common.RpcResponses;
using Mddso.Common.Services.Interfaces.ServiceSpecific;
using Mddso.Common.Services.Interfaces.StrategyResolvers;
using jalridex.mdss.eventbus.common;

namespace Jalridex.Mddso.SourceCode.Handlers;

public class StorageResourcesHandler : IStorageResourcesHandler
{
    private readonly IEnumerateWorkspaceStrategyResolver _workspaceStrategyResolver;
    private readonly ICredentialsDeserializer _credentialsDeserializer;
    private readonly ILogger<StorageResourcesHandler> _logger;

    public StorageResourcesHandler(
        IEnumerateWorkspaceStrategyResolver workspaceStrategyResolver,
        ICredentialsDeserializer credentialsDeserializer,
        ILogger<StorageResourcesHandler> logger)
    {
        _workspaceStrategyResolver = workspaceStrategyResolver;
        _credentialsDeserializer = credentialsDeserializer;
        _logger = logger;
    }

    public async Task<EnumerateStorageResourcesResponse> GetStorageResources(
        JsonNode storageCredentials,
        Type credentialsType,
        ProtocolType protocolType,
        CancellationToken cancellationToken)
    {
        // This check sits outside the try block, so an already-cancelled token reaches the caller
        // as OperationCanceledException instead of becoming an Error response. The token is
        // checked only here and is not handed to the strategy.
        cancellationToken.ThrowIfCancellationRequested();
        
        try
        {
            // Parse credentials as CredentialsMessage
            var parsed = _credentialsDeserializer.TryDeserializeCredentials(
                storageCredentials.ToJsonString(), protocolType, out var credentialMessage);
            // TryDeserializeCredentials reports bad input through its return value rather than by
            // throwing. That case is answered with Failure, while the catch block below uses Error
            // for exceptions.
            if (!parsed)
            {
                _logger.LogError("Failed to deserialize credentials for protocol: {ProtocolType}",protocolType);
                return new EnumerateStorageResourcesResponse
                {
                    Result = RpcResponse.ResultType.Failure,
                    ResponseMessage = $"Failed to deserialize credentials for protocol: {protocolType}",
                    Resources = Array.Empty<string>()
                };
            }

            // Resolve the strategy based on protocol type
            var strategy = _workspaceStrategyResolver.ResolveEnumerateWorkspaceStrategy(protocolType);

            // Enumerate the workspaces using the strategy
            // The strategy's response is returned as is, so its Result and message reach the
            // caller unchanged.
            return await strategy.EnumerateWorkspaces(credentialMessage!);


        }
        catch (Exception ex)
        {
            // The catch covers exceptions from the strategy as well, and the exception's message
            // is copied into the ResponseMessage.
            _logger.LogError(ex, "Error getting storage resources for protocol: {ProtocolType}", protocolType);
            return new EnumerateStorageResourcesResponse
            {
                Result = RpcResponse.ResultType.Error,
                ResponseMessage = $"Error getting storage resources: {ex.Message}",
                Resources = Array.Empty<string>()
            };
        }
    }
}
