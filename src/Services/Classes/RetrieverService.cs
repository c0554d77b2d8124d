/*
 * Answers retry requests for object download information over the event bus for GitHub and
 * Bitbucket. OnStarted subscribes one handler for both protocols. The handler validates the
 * protocol, rebuilds the source-code storage message through the discovery helper, and passes the
 * work to a MediatR command whose download information becomes the RPC response. Protocol
 * validation failures and any exception raised while building the response are returned as Error
 * responses rather than thrown to the bus.
 */
using Microsoft.Extensions.Logging;
using MediatR;
using Mddso.Common.Models;
using Mddso.Common.Events;
using Mddso.Common.Helpers;
using Mddso.Common.RpcResponses;
using Mddso.Common.Services.Interfaces;
using jalridex.mdss.eventbus.common;
using Jalridex.Mddso.SourceCode.Helpers;
using Jalridex.Mddso.SourceCode.Mediator.RetryDownloadInformation;
using Jalridex.Mddso.SourceCode.Models;
using Jalridex.Mddso.SourceCode.Services.Interfaces;

namespace Jalridex.Mddso.SourceCode.Services.Classes;

/// <summary>
/// Subscribe to all necessary EventBus entities, to make the service awaits and handle the incoming events.
/// </summary>
internal sealed class RetrieverService(
    IStorageEventBusService eventBusService,
    IDiscoveryHelper discoveryHelper,
    IProtocolValidator protocolValidator,
    IMediator mediator,
    ILogger<RetrieverService> logger) : IRetrieverService
{
    public async Task OnStarted(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // The same handler serves both subscriptions; it reads the protocol from the event itself,
        // not from the subscription.
        await eventBusService.SubscribeToRequestDownloadObjectInformationRpcEvent(
            RetryDownloadInformationEventHandler,
            protocolType: ProtocolType.GitHub,
            cancellationToken: cancellationToken);
        await eventBusService.SubscribeToRequestDownloadObjectInformationRpcEvent(
            RetryDownloadInformationEventHandler,
            protocolType: ProtocolType.Bitbucket,
            cancellationToken: cancellationToken);
    }

    private async Task<GenerateObjectDownloadInformationRpcResponse> RetryDownloadInformationEventHandler(
        GenerateDownloadObjectInformationRpcEvent generateDownloadObjectInformationEvent,
        CancellationToken cancellationToken)
    {
        // This check sits outside the try block, so a cancelled token throws out of the handler,
        // whereas cancellation raised later inside the try is caught and reported as an Error
        // response.
        cancellationToken.ThrowIfCancellationRequested();
        var protocolType = generateDownloadObjectInformationEvent.ProtocolType;
        var protocolTypeState = protocolValidator.IsValid(protocolType);
        // An invalid protocol is logged and answered with the validator's message; no exception
        // reaches the caller.
        if (!protocolTypeState.IsValid)
        {
            logger.LogError("Unexpected problem happened during the usage of retry_download_object_information event. Error: {ErrorMessage}",
                protocolTypeState.ErrorMessage);
            return new GenerateObjectDownloadInformationRpcResponse
            {
                Result = RpcResponse.ResultType.Error,
                ResponseMessage = protocolTypeState.ErrorMessage,
            };
        }

        try
        {
            // Both supported arms make the same call; any other protocol that passes validation
            // throws here and is caught below, so the caller receives the exception's message as
            // an Error response.
            var storageMessage = protocolType switch
            {
                ProtocolType.GitHub => await discoveryHelper.GetStorageMessage(
                    generateDownloadObjectInformationEvent.StorageMessage, protocolType, cancellationToken),
                ProtocolType.Bitbucket => await discoveryHelper.GetStorageMessage(
                    generateDownloadObjectInformationEvent.StorageMessage, protocolType, cancellationToken),
                _ => throw new InvalidOperationException("Invalid protocol type used in RequestRetryObjectDownloadEventHandler !"),
            };
            // The discovery helper returns a general storage message, but the retry command takes
            // only the source-code subtype, so any other type, including null, is rejected.
            if (storageMessage is not SourceCodeDiscoveryStorageMessage sourceCodeStorageMessage)
            {
                logger.LogError("The received StorageMessage is invalid!");
                return new GenerateObjectDownloadInformationRpcResponse
                {
                    Result = RpcResponse.ResultType.Error,
                    ResponseMessage = "The received StorageMessage is invalid!",
                };
            }

            var retryInfoProcessingResult = await mediator.Send(new RetryDownloadInfoCommandRequest
            {
                GenerateDownloadObjectInformationEvent = generateDownloadObjectInformationEvent,
                StorageMessage = sourceCodeStorageMessage,
                ProtocolType = protocolType,
            }, cancellationToken);
            return new GenerateObjectDownloadInformationRpcResponse
            {
                Result = RpcResponse.ResultType.Success,
                DownloadObjectInformation = retryInfoProcessingResult.DownloadInformation,
            };
        }
        catch (Exception exception)
        {
            // Logs the exception with the event's protocol and returns its message, so the RPC
            // caller always gets a response instead of a fault.
            logger.LogError(exception, "Failed to reobtain Download information for the service with protocolType: {ProtocolType} !",
                generateDownloadObjectInformationEvent.ProtocolType);
            return new GenerateObjectDownloadInformationRpcResponse
            {
                Result = RpcResponse.ResultType.Error,
                ResponseMessage = exception.Message,
            };
        }
    }
}
