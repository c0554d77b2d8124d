// Stand-in for the product's platform (its event bus, its database and the services that send
// this one work), which cannot be had here. Not part of the product.
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Google.Protobuf;
using mddso.common.grpc;
using Mddso.Common.Data.Projections;
using Mddso.Common.Events;
using Mddso.Common.Events.Discovery;
using Mddso.Common.Events.Interfaces;
using Mddso.Common.Helpers;
using Mddso.Common.Mediator.Integrations.Discovery.EnumerateReferences;
using Mddso.Common.Models;
using Mddso.Common.Services.Classes;
using Mddso.Common.Services.Interfaces;
using Mddso.Common.Services.Interfaces.ServiceSpecific;
using Mddso.Common.Services.Interfaces.ServiceSpecific.Strategies;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Mddso.Platform;

/// <summary>
/// What the platform would do to the service: one route per kind of call, JSON in and out, on
/// PLATFORM_URL (loopback only). The web application lives inside this hosted service, so the
/// service's own host stays the host; routes resolve the service's classes from its container.
/// </summary>
internal sealed class PlatformListener(
    IServiceProvider services,
    PlatformSettings settings,
    PlatformEventBus bus,
    PlatformDataStore data,
    PlatformOutbox outbox,
    PlatformServiceDelegates delegates,
    ILoggerFactory loggerFactory) : IHostedService
{
    private const int DefaultChunkSize = 1024 * 1024;

    private readonly ILogger _logger = loggerFactory.CreateLogger<PlatformListener>();
    private WebApplication? _app;

    public async Task StartAsync(CancellationToken cancellationToken)
    {
        if (!new Uri(settings.Url).IsLoopback)
        {
            throw new InvalidOperationException($"PLATFORM_URL must be a loopback address: {settings.Url}");
        }

        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        // Registered after the builder's default console lifetime, so this no-op one is resolved
        // instead, and the inner web application hooks no Ctrl+C or termination handlers of its
        // own.
        builder.Services.AddSingleton<IHostLifetime, OuterHostLifetime>();
        builder.WebHost.UseUrls(settings.Url);
        _app = builder.Build();

        _app.Use(AnswerErrors);
        _app.MapPost("/bus/{event}/{key}", Bus);
        _app.MapPost("/strategy/{kind}/{protocol}", Strategy);
        _app.MapPost("/discovery/{protocol}", Discovery);
        _app.MapPost("/transfer/file", (Delegate)TransferFile);
        _app.MapPost("/transfer/import", (Delegate)TransferImport);
        _app.MapGet("/capabilities", Capabilities);
        _app.MapPost("/storage/same-location", (Delegate)SameLocation);
        _app.MapGet("/outbox", () => Json(outbox.ReadAll()));

        await _app.StartAsync(cancellationToken);
        _logger.LogInformation("Platform stand-in listening on {Url}; outbox {Outbox}", settings.Url, outbox.Folder);
    }

    public async Task StopAsync(CancellationToken cancellationToken)
    {
        if (_app is not null)
        {
            await _app.StopAsync(cancellationToken);
            await _app.DisposeAsync();
        }
    }

    private async Task<IResult> Bus(HttpContext context, string @event, string key)
    {
        var handler = bus.FindHandler(@event, key)
                      ?? throw new PlatformRequestException(StatusCodes.Status404NotFound, $"Nothing is subscribed to {@event} for {key}.");
        var protocol = TryParseProtocol(key, out var parsed) ? parsed : (ProtocolType?)null;
        using var scope = services.CreateScope();
        var options = PlatformJson.For(protocol, scope.ServiceProvider.GetService<ICredentialsDeserializer>());
        var response = await handler(await ReadBody(context), options, context.RequestAborted);
        return response is null ? Results.NoContent() : Json(response);
    }

    private async Task<IResult> Strategy(HttpContext context, string kind, string protocol)
    {
        var protocolType = ParseProtocol(protocol);
        var body = await ReadObject(context);
        using var scope = services.CreateScope();
        var provider = scope.ServiceProvider;
        var ct = context.RequestAborted;

        if (kind.Equals("workspaces", StringComparison.OrdinalIgnoreCase))
        {
            return Json(await delegates.GetStorageResources(provider, CredentialsNode(body), protocolType, ct));
        }

        var deserializer = Require<ICredentialsDeserializer>(provider);
        var options = PlatformJson.For(protocolType, deserializer);
        switch (kind.ToLowerInvariant())
        {
            case "test-connection":
                var testConnection = RequireKeyed<ITestConnectionStrategy>(provider, protocolType);
                return Json(await testConnection.TestConnection(new TestConnectionCommandRequest
                {
                    Service = body["service"]?.GetValue<string>(),
                    Credentials = ReadCredentials(body, protocolType, deserializer)
                }, ct));
            case "references":
                var references = RequireKeyed<IEnumerateReferencesStrategy>(provider, protocolType);
                return Json(await references.EnumerateReferences(new EnumerateRepositositoryReferencesQueryRequest
                {
                    EnumerateRepositoryReferencesEvent = PlatformJson.Read<EnumerateRepositoryReferencesEvent>(body["event"], options, "event")
                }, ReadCredentials(body, protocolType, deserializer), ct));
            case "content":
                var content = RequireKeyed<IEnumerateStorageContentStrategy>(provider, protocolType);
                var storage = FindStorage(body);
                return Json(await content.EnumerateStorageContent(
                    StorageMessage(storage, deserializer),
                    PlatformJson.Read<EnumerateStorageContentEvent>(body["event"], options, "event"),
                    ReadCredentials(body, protocolType, deserializer),
                    ct));
            default:
                throw new PlatformRequestException(StatusCodes.Status404NotFound, $"There is no strategy kind {kind}.");
        }
    }

    private async Task<IResult> Discovery(HttpContext context, string protocol)
    {
        var protocolType = ParseProtocol(protocol);
        var body = await ReadObject(context);
        using var scope = services.CreateScope();
        var provider = scope.ServiceProvider;
        var discoveryHelper = Require<IDiscoveryHelper>(provider);
        var specificDataFactory = Require<IStorageSpecificDiscoveryDataFactory>(provider);
        var discoveryFactory = Require<IDiscoveryFactory>(provider);
        var deserializer = Require<ICredentialsDeserializer>(provider);
        var options = PlatformJson.For(protocolType, deserializer);

        var scan = PlatformJson.Read<ScanCompositeProjectionSql>(body["scan"], options, "scan");
        var mode = body["discoveryMode"] is { } modeNode ? PlatformJson.Read<DiscoveryMode>(modeNode, options, "discoveryMode") : DiscoveryMode.Storage;
        var information = body["directoryDetails"] is { } details
            ? new DirectoryDiscoveryInformation
            {
                StorageProtocolType = protocolType,
                DiscoveryMode = mode,
                DirectoryDetails = details is JsonValue value && value.TryGetValue<string>(out var text) ? text : details.ToJsonString()
            }
            : new DiscoveryInformation { StorageProtocolType = protocolType, DiscoveryMode = mode };

        var storageMessage = await discoveryHelper.GetStorageMessage(StorageMessage(FindStorage(body), deserializer), protocolType, context.RequestAborted)
                             ?? throw new PlatformRequestException(StatusCodes.Status400BadRequest, "The service built no storage message for the storage.");
        var discoveryData = new DiscoveryData
        {
            ScanMessage = new ScanMessage { Id = scan.Id },
            StorageMessage = storageMessage,
            StorageSpecificDiscoveryData = specificDataFactory.CreateStorageSpecificDiscoveryData(protocolType, scan, information),
            DiscoveryInformation = information
        };

        var discovery = discoveryFactory.CreateDiscoveryStrategy(new ScanTypeMessage(), information);
        return Json(await discovery.StartDiscovery(discoveryData, scan, context.RequestAborted));
    }

    private async Task<IResult> TransferFile(HttpContext context)
    {
        var body = await ReadObject(context);
        using var scope = services.CreateScope();
        var strategy = Require<IFileTransferStrategy>(scope.ServiceProvider);
        var transfer = PlatformJson.Read<TransferFileBody>(body, PlatformJson.Options, "body");
        var request = new FileDownloadRequest
        {
            RepositoryBundleDownloadRequest = new RepositoryBundleDownloadRequest
            {
                ProtocolType = (int)transfer.ProtocolType,
                RepositoryId = transfer.RepositoryId,
                Reference = transfer.Reference,
                Organization = transfer.Organization ?? string.Empty,
                TransmissionId = transfer.TransmissionId ?? string.Empty,
                ServiceId = transfer.ServiceId ?? string.Empty,
                Credentials = CredentialsNode(body).ToJsonString()
            }
        };

        var result = await strategy.GetFileTransfer(request, transfer.ChunkSize ?? DefaultChunkSize, context.RequestAborted);
        try
        {
            await using var file = File.Create(Path.Combine(outbox.Folder, Path.GetFileName(result.Info.FileName)));
            await result.Content.CopyToAsync(file, context.RequestAborted);
        }
        finally
        {
            await result.Content.DisposeAsync();
            await result.Cleanup();
        }

        return Results.Text(JsonFormatter.Default.Format(result.Info), "application/json", Encoding.UTF8);
    }

    private async Task<IResult> TransferImport(HttpContext context)
    {
        var body = await ReadObject(context);
        using var scope = services.CreateScope();
        var strategy = Require<IBundleImportStrategy>(scope.ServiceProvider);
        var bundle = PlatformJson.Read<CrossDomainBundleContext>(body, PlatformJson.Options, "body");
        await strategy.Import(new CrossDomainBundleContext
        {
            Event = bundle.Event,
            HighsideConfig = bundle.HighsideConfig,
            GlobalConfig = bundle.GlobalConfig,
            // A bare file name is one that /transfer/file wrote to the outbox.
            BundlePath = Path.Combine(outbox.Folder, bundle.BundlePath)
        }, context.RequestAborted);
        return Results.NoContent();
    }

    private IResult Capabilities()
    {
        using var scope = services.CreateScope();
        var resolver = Require<IServiceCapabilityResolver>(scope.ServiceProvider);
        var protocols = resolver.GetSupportedProtocolTypes();
        return Json(new
        {
            capabilities = resolver.GetSupportedCapabilities(),
            protocolTypes = protocols,
            storageTypes = protocols.Select(delegates.GetStorageType).ToList()
        });
    }

    /// <summary>
    /// Compares a new storage with the platform's storages of the same protocol.
    /// </summary>
    private async Task<IResult> SameLocation(HttpContext context)
    {
        var body = await ReadObject(context);
        using var scope = services.CreateScope();
        var comparer = Require<IServiceEqualityComparer>(scope.ServiceProvider);
        var deserializer = Require<ICredentialsDeserializer>(scope.ServiceProvider);
        var protocolType = PlatformJson.Read<ProtocolType>(body["storageType"]?["protocolType"], PlatformJson.Options, "storageType.protocolType");
        var storage = (StorageMessage)body.Deserialize(PlatformJson.StorageMessageType(protocolType), PlatformJson.For(protocolType, deserializer))!;
        var existing = data.Data.Storages
            .Where(s => s.ProtocolType == protocolType && s.Id != storage.Id)
            .Select(s => StorageMessage(s, deserializer))
            .ToList();
        return Json(new { hasSameLocation = comparer.HasSameLocation(storage, existing) });
    }

    /// <summary>
    /// A storage of the data file as the platform hands it to the service, with its own
    /// credentials, else its account's.
    /// </summary>
    private StorageMessage StorageMessage(PlatformStorage storage, ICredentialsDeserializer deserializer)
    {
        var json = new JsonObject
        {
            ["id"] = storage.Id,
            ["name"] = storage.Name,
            ["accountId"] = storage.AccountId,
            ["storageType"] = new JsonObject { ["protocolType"] = storage.ProtocolType.ToString() },
            ["storageCredentials"] = data.FindCredentials(storage.Id)?.DeepClone()
        };
        return (StorageMessage)json.Deserialize(PlatformJson.StorageMessageType(storage.ProtocolType),
            PlatformJson.For(storage.ProtocolType, deserializer))!;
    }

    private PlatformStorage FindStorage(JsonObject body)
    {
        var storageId = body["storageId"]?.GetValue<string>() ?? throw new JsonException("'storageId' is required.");
        return data.FindStorage(storageId)
               ?? throw new PlatformRequestException(StatusCodes.Status404NotFound, $"There is no storage {storageId}.");
    }

    /// <summary>
    /// The body's credentials, else those of the body's storageId.
    /// </summary>
    private JsonNode CredentialsNode(JsonObject body)
    {
        if (body["credentials"] is { } credentials)
        {
            return credentials;
        }

        var storageId = body["storageId"]?.GetValue<string>() ?? throw new JsonException("'credentials' or 'storageId' is required.");
        return data.FindCredentials(storageId)
               ?? throw new PlatformRequestException(StatusCodes.Status404NotFound, $"There are no credentials for storage {storageId}.");
    }

    private CredentialsMessage ReadCredentials(JsonObject body, ProtocolType protocolType, ICredentialsDeserializer deserializer) =>
        deserializer.TryDeserializeCredentials(CredentialsNode(body).ToJsonString(), protocolType, out var credentials) && credentials is not null
            ? credentials
            : throw new JsonException($"The credentials do not fit protocol {protocolType}.");

    private static async Task<JsonNode?> ReadBody(HttpContext context) =>
        context.Request.ContentLength is 0 ? null : await JsonNode.ParseAsync(context.Request.Body, cancellationToken: context.RequestAborted);

    private static async Task<JsonObject> ReadObject(HttpContext context) =>
        await ReadBody(context) as JsonObject ?? throw new JsonException("The body must be a JSON object.");

    private static bool TryParseProtocol(string value, out ProtocolType protocolType) =>
        Enum.TryParse(value, true, out protocolType) && Enum.IsDefined(protocolType);

    private static ProtocolType ParseProtocol(string value) =>
        TryParseProtocol(value, out var protocolType)
            ? protocolType
            : throw new PlatformRequestException(StatusCodes.Status404NotFound, $"There is no protocol {value}.");

    private static T Require<T>(IServiceProvider provider) where T : notnull =>
        provider.GetService<T>() ?? throw NotRegistered(typeof(T).Name);

    private static T RequireKeyed<T>(IServiceProvider provider, ProtocolType protocolType) where T : notnull =>
        provider.GetKeyedService<T>(protocolType) ?? throw NotRegistered($"{typeof(T).Name} for {protocolType}");

    private static PlatformRequestException NotRegistered(string service) =>
        new(StatusCodes.Status404NotFound, $"The service has no {service} registered.");

    private static IResult Json(object value, int statusCode = StatusCodes.Status200OK) =>
        Results.Text(JsonSerializer.Serialize(value, value.GetType(), PlatformJson.Options), "application/json", Encoding.UTF8, statusCode);

    /// <summary>
    /// 404 for what is not there, 400 for a body that cannot be read, 500 with the message for
    /// anything the service threw.
    /// </summary>
    private async Task AnswerErrors(HttpContext context, RequestDelegate next)
    {
        try
        {
            await next(context);
        }
        catch (Exception ex) when (!context.Response.HasStarted && !context.RequestAborted.IsCancellationRequested)
        {
            var status = ex switch
            {
                PlatformRequestException request => request.StatusCode,
                JsonException or InvalidOperationException { Source: "System.Text.Json" } => StatusCodes.Status400BadRequest,
                _ => StatusCodes.Status500InternalServerError
            };
            if (status == StatusCodes.Status500InternalServerError)
            {
                _logger.LogError(ex, "Platform call {Path} failed", context.Request.Path);
            }

            await Json(new { error = ex.Message }, status).ExecuteAsync(context);
        }
    }

    private sealed class PlatformRequestException(int statusCode, string message) : Exception(message)
    {
        public int StatusCode { get; } = statusCode;
    }

    private sealed class TransferFileBody
    {
        public ProtocolType ProtocolType { get; init; }
        public required string RepositoryId { get; init; }
        public required string Reference { get; init; }
        public string? Organization { get; init; }
        public string? TransmissionId { get; init; }
        public string? ServiceId { get; init; }
        public int? ChunkSize { get; init; }
    }

    /// <summary>
    /// The web application starts and stops with this hosted service, never by itself (the
    /// service's host handles signals).
    /// </summary>
    private sealed class OuterHostLifetime : IHostLifetime
    {
        public Task WaitForStartAsync(CancellationToken cancellationToken) => Task.CompletedTask;

        public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
    }
}
