/*
 * Parses a webhook payload into the requested event type and logs the event's EventType property
 * alongside the vendor. Any failure, including a payload that parses to null, is rethrown as
 * InvalidOperationException. That exception carries the vendor, a truncated copy of the payload
 * and the original exception as its inner exception.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Jalridex.Mddso.SourceCode.Helpers;
using jalridex.mdss.core.infrastructure;

namespace Jalridex.Mddso.SourceCode.Handlers;

public static class WebhookHandler
{
    public static T ProcessEvent<T>(StorageVendorType storageVendor, string payload, ILogger logger)
        where T : class
    {
        try
        {
            var @event = WebhookHelper.ParseEvent<T>(payload);
            if (@event == null)
            {
                // This throw happens inside the try, so callers receive it wrapped in the
                // InvalidOperationException below.
                throw new ArgumentNullException(
                    $"{storageVendor} ExtractScanMetadataRequest received with unsupported event type: \n{WebhookHelper.TruncateLogPayload(payload)}");
            }
            // EventType is read by reflection, so T needs no shared interface. Types without that
            // property log an empty string.
            logger.LogInformation("Received event {EventType} from {VendorType} !", typeof(T).GetProperty("EventType")?.GetValue(@event) ?? "", storageVendor);
            return @event;
        }
        catch (Exception e)
        {
            throw new InvalidOperationException(
                $"Process Webhook event for {storageVendor} type failed with the payload: \n{WebhookHelper.TruncateLogPayload(payload)}",
                e);
        }
    }
}
