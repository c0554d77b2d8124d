// Stand-in for the product's platform (its event bus, its database and the services that send
// this one work), which cannot be had here. Not part of the product.
using Mddso.Common.Events.WebHooks;

namespace Mddso.Platform;

/// <summary>
/// The webhook requests the platform forwards: POST /bus/ExtractScanMetadata/{vendor} and
/// POST /bus/GetWebhookEventTypes/{vendor}, keyed by VendorType.
/// </summary>
internal sealed partial class PlatformEventBus
{
    public Task SubscribeToExtractScanMetadataRequestEvent(
        Func<ExtractScanMetadataRequest, CancellationToken, Task<ExtractScanMetadataResponse>> handler,
        VendorType vendorType, CancellationToken cancellationToken) =>
        Subscribe("ExtractScanMetadata", vendorType, handler);

    public Task SubscribeToGetWebhookEventTypesRequestEvent(
        Func<GetWebhookEventTypesRequest, CancellationToken, Task<GetWebhookEventTypesResponse>> handler,
        VendorType vendorType, CancellationToken cancellationToken) =>
        Subscribe("GetWebhookEventTypes", vendorType, handler);
}
