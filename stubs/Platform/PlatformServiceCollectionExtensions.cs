// Stand-in for the product's platform (its event bus, its database and the services that send
// this one work), which cannot be had here. Not part of the product.
using System.Text.Json.Nodes;
using jalridex.mdss.core.infrastructure;
using jalridex.mdss.database.common;
using jalridex.mdss.eventbus.common;
using Mddso.Common;
using Mddso.Common.Data.Repositories;
using Mddso.Common.Helpers;
using Mddso.Common.Logging;
using Mddso.Common.Models;
using Mddso.Common.RpcResponses;
using Mddso.Common.Services.Classes;
using Mddso.Common.Services.Interfaces;
using Mddso.Common.Telemetry;
using Microsoft.Extensions.DependencyInjection;

namespace Mddso.Platform;

public static class PlatformServiceCollectionExtensions
{
    /// <summary>
    /// Registers the platform stand-in: its bus, its data, its listener on PLATFORM_URL, and the
    /// shared library's services that only the platform's side would register.
    /// </summary>
    /// <param name="getStorageType">The service's StorageType for a protocol (GET /capabilities).</param>
    /// <param name="getStorageResources">The service's workspace listing for credentials JSON and a
    /// protocol (POST /strategy/workspaces).</param>
    public static IServiceCollection AddPlatform(this IServiceCollection services,
        Func<ProtocolType, StorageType> getStorageType,
        Func<IServiceProvider, JsonNode, ProtocolType, CancellationToken, Task<EnumerateStorageResourcesResponse>> getStorageResources)
    {
        services.AddSingleton(new PlatformServiceDelegates(getStorageType, getStorageResources));
        services.AddSingleton<PlatformSettings>();
        services.AddSingleton<PlatformOutbox>();

        services.AddSingleton<PlatformEventBus>();
        services.AddSingleton<IStorageEventBusService>(sp => sp.GetRequiredService<PlatformEventBus>());

        services.AddSingleton<PlatformDataStore>();
        services.AddSingleton<IEventBusTenantProvider>(sp => sp.GetRequiredService<PlatformDataStore>());
        services.AddSingleton<IReadCachedProvider<AccountDto>>(sp => sp.GetRequiredService<PlatformDataStore>());
        services.AddSingleton<IScannedRepositoryRepository>(sp => sp.GetRequiredService<PlatformDataStore>());
        services.AddSingleton<IStorageClient>(sp => sp.GetRequiredService<PlatformDataStore>());
        services.AddSingleton<IWorkflowRepository>(sp => sp.GetRequiredService<PlatformDataStore>());
        services.AddSingleton<IFileRepository>(sp => sp.GetRequiredService<PlatformDataStore>());
        services.AddSingleton<IAuditLogger, PlatformAuditLogger>();

        services.AddSingleton<ICrossDomainTransferTracker, PlatformTransferTracker>();
        services.AddSingleton<ITelemetryBootstrapper, PlatformTelemetryBootstrapper>();

        // The shared library's own services, which the platform's side registers.
        services.AddSingleton<IHttpClientProvider, HttpClientProvider>();
        services.AddSingleton<IObjectDownloader, ObjectDownloader>();
        services.AddSingleton<IFileHashHelper, FileHashHelper>();
        services.AddSingleton<RepositoryHelper>();
        services.AddTransient(typeof(RemediationHelper<>));

        services.AddHostedService<PlatformListener>();
        return services;
    }
}

internal sealed record PlatformServiceDelegates(
    Func<ProtocolType, StorageType> GetStorageType,
    Func<IServiceProvider, JsonNode, ProtocolType, CancellationToken, Task<EnumerateStorageResourcesResponse>> GetStorageResources);

/// <summary>
/// PLATFORM_URL (loopback only), PLATFORM_DATA (a JSON file) and PLATFORM_OUTBOX (a folder).
/// </summary>
internal sealed class PlatformSettings
{
    public string Url { get; } = Environment.GetEnvironmentVariable("PLATFORM_URL") ?? "http://127.0.0.1:5080";

    public string? DataPath { get; } = Environment.GetEnvironmentVariable("PLATFORM_DATA");

    public string OutboxFolder { get; } = Environment.GetEnvironmentVariable("PLATFORM_OUTBOX")
                                          ?? Path.Combine(Path.GetTempPath(), "platform-outbox");
}
