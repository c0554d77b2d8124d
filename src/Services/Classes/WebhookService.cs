/*
 * Serves two event-bus RPCs for GitLab, Bitbucket and GitHub webhooks. One turns a raw webhook
 * payload into the repository, reference and path metadata a scan needs, and the other lists the
 * webhook event types accepted per vendor. OnStarted must run before either handler receives
 * events; it subscribes both handlers once per vendor, and each handler branches on the vendor
 * carried in the request. Both handlers do their work synchronously and wrap the result in a
 * completed task.
 */
using Microsoft.Extensions.Logging;
using Mddso.Common.Models;
using Mddso.Common.Events;
using Mddso.Common.Events.WebHooks;
using Mddso.Common.Helpers;
using Mddso.Common.RpcResponses;
using Mddso.Common.Services.Interfaces;
using jalridex.mdss.core.infrastructure;
using jalridex.mdss.eventbus.common;
using Jalridex.Mddso.SourceCode.Handlers;
using Jalridex.Mddso.SourceCode.Helpers;
using Jalridex.Mddso.SourceCode.Models.Bitbucket.Webhooks;
using Jalridex.Mddso.SourceCode.Models.GitHub.Webhooks;
using Jalridex.Mddso.SourceCode.Models.GitLab.Webhooks;
using Jalridex.Mddso.SourceCode.Services.Interfaces;

namespace Jalridex.Mddso.SourceCode.Services.Classes;

/// <summary>
/// Subscribes to all necessary EventBus entities, to make the service awaits and handle the incoming events.
/// </summary>
internal sealed class WebhookService(
    IStorageEventBusService eventBusService,
    IVendorValidator vendorValidator,
    ILogger<WebhookService> logger) : IWebhookService
{
    public async Task OnStarted(CancellationToken cancellationToken = default)
    {
        // Each subscription is awaited before the next starts, so an exception from one skips all
        // the subscriptions that follow it.
        cancellationToken.ThrowIfCancellationRequested();
        await eventBusService.SubscribeToExtractScanMetadataRequestEvent(
            ExtractScanMetadataEventHandler,
            VendorType.Gitlab,
            cancellationToken);
        await eventBusService.SubscribeToGetWebhookEventTypesRequestEvent(
            GetWebhookEventTypesEventHandler,
            VendorType.Gitlab,
            cancellationToken);
        await eventBusService.SubscribeToExtractScanMetadataRequestEvent(
            ExtractScanMetadataEventHandler,
            VendorType.Bitbucket,
            cancellationToken);
        await eventBusService.SubscribeToGetWebhookEventTypesRequestEvent(
            GetWebhookEventTypesEventHandler,
            VendorType.Bitbucket,
            cancellationToken);
        await eventBusService.SubscribeToExtractScanMetadataRequestEvent(
            ExtractScanMetadataEventHandler,
            VendorType.Github,
            cancellationToken);
        await eventBusService.SubscribeToGetWebhookEventTypesRequestEvent(
            GetWebhookEventTypesEventHandler,
            VendorType.Github,
            cancellationToken);
    }

    /// <summary>
    /// Validates the request's storage vendor, parses the payload into that vendor's webhook model
    /// through WebhookHandler, and maps the model's fields onto an ExtractScanMetadataResponse.
    /// </summary>
    private Task<ExtractScanMetadataResponse> ExtractScanMetadataEventHandler(
        ExtractScanMetadataRequest extractScanMetadataRequest,
        CancellationToken cancellationToken)
    {
        // Outside the try block, so cancellation surfaces as an exception rather than as an Error
        // response.
        cancellationToken.ThrowIfCancellationRequested();
        var storageVendorType = extractScanMetadataRequest.StorageVendor;
        var vendorValidation = vendorValidator.IsValid(storageVendorType);
        if (!vendorValidation.IsValid)
        {
            // The validator's detail is only logged; the caller receives a fixed message naming no
            // vendor.
            logger.LogError("Invalid vendor type used: {ErrorMessage}", vendorValidation.ErrorMessage);
            return Task.FromResult(new ExtractScanMetadataResponse
            {
                Result = RpcResponse.ResultType.Error,
                ResponseMessage = "Event-based scanning is not implemented for the requested vendor type.",
            });
        }

        try
        {
            switch (storageVendorType)
            {
                case StorageVendorType.Gitlab:
                    {
                        // GitLab's repository ID combines the storage name with the source
                        // repository ID, and only this branch sets ScanTargetPath; no Username is
                        // set.
                        var webhook = WebhookHandler.ProcessEvent<GitLabWebhookEvent>(storageVendorType, extractScanMetadataRequest.Payload, logger);
                        return Task.FromResult(new ExtractScanMetadataResponse
                        {
                            Result = RpcResponse.ResultType.Success,
                            RepositoryId = MetadataHelper.GenerateRepositoryId(extractScanMetadataRequest.StorageName, webhook.SourceRepositoryId),
                            RepositoryName = webhook.SourceRepositoryName,
                            ReferenceName = webhook.SourceRepositoryReference,
                            ScanTargetPath = webhook.SourceRepositoryPath,
                            StorageType = StorageContentType.Files
                        });
                    }
                case StorageVendorType.Bitbucket:
                    {
                        // Bitbucket's model already supplies a repository ID, which is used as is
                        // without the storage name; the username comes from the request and is
                        // null when UserInfo is absent.
                        var webhook = WebhookHandler.ProcessEvent<BitbucketWebhookEvent>(storageVendorType, extractScanMetadataRequest.Payload, logger);
                        return Task.FromResult(new ExtractScanMetadataResponse
                        {
                            Result = RpcResponse.ResultType.Success,
                            RepositoryId = webhook.RepositoryId,
                            RepositoryName = webhook.RepositoryName,
                            ReferenceName = webhook.RepositoryReferenceName,
                            Username = extractScanMetadataRequest.UserInfo?.UserName,
                            StorageType = StorageContentType.Files
                        });
                    }
                case StorageVendorType.Github:
                    {
                        // GitHub builds its repository ID from the storage name and the target
                        // repository, and takes the reference from the target side of the event.
                        var webhook = WebhookHandler.ProcessEvent<GitHubWebhookEvent>(storageVendorType, extractScanMetadataRequest.Payload, logger);
                        return Task.FromResult(new ExtractScanMetadataResponse
                        {
                            Result = RpcResponse.ResultType.Success,
                            RepositoryId = MetadataHelper.GenerateRepositoryId(extractScanMetadataRequest.StorageName, webhook.TargetRepositoryId),
                            RepositoryName = webhook.TargetRepositoryName,
                            ReferenceName = webhook.TargetRef,
                            Username = extractScanMetadataRequest.UserInfo?.UserName,
                            StorageType = StorageContentType.Files
                        });
                    }
                // Reached by a vendor that passed validation but has no mapping here; the throw is
                // caught below and its message becomes the response.
                default:
                    throw new InvalidOperationException($"Event-based scanning is not implemented for {storageVendorType}.");
            }
        }
        catch (Exception exception)
        {
            // Any failure, including one from WebhookHandler.ProcessEvent, is logged and returned
            // as an Error response carrying the exception message.
            logger.LogError(exception, "{ErrorMessage}", exception.Message);
            return Task.FromResult(new ExtractScanMetadataResponse
            {
                Result = RpcResponse.ResultType.Error,
                ResponseMessage = exception.Message
            });
        }
    }

    /// <summary>
    /// Returns the event-type list for the request's vendor; it uses no instance state, which is
    /// why it can be static.
    /// </summary>
    private static Task<GetWebhookEventTypesResponse> GetWebhookEventTypesEventHandler(
        GetWebhookEventTypesRequest getWebhookEventTypesRequest,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // There is no try block here and the method is not async, so an unsupported vendor throws
        // straight out of the call instead of producing a faulted task or an Error response.
        // GitHub and GitLab read their lists from WebhookHelper by webhook model type, while
        // Bitbucket copies its static SupportedEventTypes collection.
        return getWebhookEventTypesRequest.StorageVendor switch
        {
            VendorType.Bitbucket =>
                Task.FromResult(new GetWebhookEventTypesResponse
                {
                    Result = RpcResponse.ResultType.Success,
                    ResponseMessage = "Supported webhook event types received with success",
                    // The Bitbucket models carry no EventType; their base lists the event keys.
                    SupportedEvents = [.. BitbucketWebhookEvent.SupportedEventTypes]
                }),
            VendorType.Github =>
                Task.FromResult(new GetWebhookEventTypesResponse
                {
                    Result = RpcResponse.ResultType.Success,
                    ResponseMessage = "Supported webhook event types received with success",
                    SupportedEvents = WebhookHelper.GetSupportedEvents<GitHubWebhookEvent>()
                }),
            VendorType.Gitlab =>
                Task.FromResult(new GetWebhookEventTypesResponse
                {
                    Result = RpcResponse.ResultType.Success,
                    ResponseMessage = "Supported webook event types received with success",
                    SupportedEvents = WebhookHelper.GetSupportedEvents<GitLabWebhookEvent>()
                }),
            _ =>
                throw new InvalidOperationException($"Event-based scanning is not implemented for {getWebhookEventTypesRequest.StorageVendor}.")
        };
    }
}
