// Stand-in for the product's platform (its event bus, its database and the services that send
// this one work), which cannot be had here. Not part of the product.
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Nodes;
using Mddso.Common.Events;
using Mddso.Common.Events.Discovery;
using Mddso.Common.Models;
using Mddso.Common.RpcResponses;
using Mddso.Common.Services.Interfaces;
using Microsoft.Extensions.Logging;

namespace Mddso.Platform;

/// <summary>
/// The event bus: subscriptions are kept in memory by event name and key (a ProtocolType or
/// VendorType name, case-insensitive); POST /bus/{event}/{key} hands a body to them. Published
/// events go to the outbox. Later subscriptions are added in further parts of this class, each
/// through Subscribe.
/// </summary>
internal sealed partial class PlatformEventBus(PlatformOutbox outbox, PlatformDataStore data, ILogger<PlatformEventBus> logger)
    : IStorageEventBusService
{
    /// <summary>
    /// Reads the body with the given options, calls the handler, and gives its response (null for
    /// an event that has none).
    /// </summary>
    public delegate Task<object?> BusHandler(JsonNode? body, JsonSerializerOptions options, CancellationToken cancellationToken);

    private readonly ConcurrentDictionary<string, BusHandler> _handlers = new(StringComparer.OrdinalIgnoreCase);

    public Task SubscribeToRequestDownloadObjectInformationRpcEvent(
        Func<GenerateDownloadObjectInformationRpcEvent, CancellationToken, Task<GenerateObjectDownloadInformationRpcResponse>> handler,
        ProtocolType protocolType, CancellationToken cancellationToken) =>
        Subscribe("RequestDownloadObjectInformation", protocolType, handler);

    public Task SubscribeToRequestDeleteFilesRemediationEvent(
        Func<RequestDeleteFilesRemediationEvent, CancellationToken, Task> handler,
        ProtocolType protocolType, CancellationToken cancellationToken) =>
        Subscribe<RequestDeleteFilesRemediationEvent, object?>("RequestDeleteFilesRemediation", protocolType, async (request, ct) =>
        {
            await handler(request, ct);
            return null;
        });

    public Task PublishObjectDiscoveryFinishedEvent(ObjectDiscoveryFinishedEvent objectDiscoveryFinishedEvent, CancellationToken cancellationToken) =>
        outbox.Append("ObjectDiscoveryFinished", objectDiscoveryFinishedEvent);

    public BusHandler? FindHandler(string eventName, string key) => _handlers.GetValueOrDefault(eventName + "/" + key);

    private Task Subscribe<TRequest, TResponse>(string eventName, Enum key, Func<TRequest, CancellationToken, Task<TResponse>> handler)
    {
        _handlers[eventName + "/" + key] = async (body, options, ct) =>
            await handler(PlatformJson.Read<TRequest>(body, options, "body"), ct);
        logger.LogInformation("Subscribed to {Event} for {Key}", eventName, key);
        return Task.CompletedTask;
    }
}

/// <summary>
/// The folder PLATFORM_OUTBOX: events.jsonl holds what the service published, one JSON line each
/// ({"event", "time", "body"}); transferred bundles are written beside it.
/// </summary>
internal sealed class PlatformOutbox
{
    private readonly Lock _lock = new();

    public PlatformOutbox(PlatformSettings settings)
    {
        Folder = settings.OutboxFolder;
        Directory.CreateDirectory(Folder);
    }

    public string Folder { get; }

    private string EventsFile => Path.Combine(Folder, "events.jsonl");

    public Task Append(string eventName, object body)
    {
        var line = JsonSerializer.Serialize(new { @event = eventName, time = DateTimeOffset.UtcNow, body }, PlatformJson.Options);
        lock (_lock)
        {
            File.AppendAllText(EventsFile, line + "\n");
        }

        return Task.CompletedTask;
    }

    public JsonArray ReadAll()
    {
        string[] lines;
        lock (_lock)
        {
            lines = File.Exists(EventsFile) ? File.ReadAllLines(EventsFile) : [];
        }

        return new JsonArray(lines.Where(l => l.Length > 0).Select(l => JsonNode.Parse(l)).ToArray());
    }
}
