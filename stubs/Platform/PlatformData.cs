// Stand-in for the product's platform (its event bus, its database and the services that send
// this one work), which cannot be had here. Not part of the product.
using System.Text.Json;
using System.Text.Json.Nodes;
using jalridex.mdss.core.infrastructure;
using jalridex.mdss.eventbus.common;
using Mddso.Common.Data.Repositories;
using Mddso.Common.Models;
using Mddso.Common.Models.Pagination;
using Mddso.Common.Services.Classes;
using Microsoft.Extensions.Logging;

namespace Mddso.Platform;

/// <summary>
/// The platform's database, read from the PLATFORM_DATA file. Later kinds of data are added as
/// properties in further parts of this class.
/// </summary>
internal sealed partial class PlatformData
{
    public string TenantId { get; init; } = "tenant";
    public List<PlatformAccount> Accounts { get; init; } = [];
    public List<PlatformStorage> Storages { get; init; } = [];
    public List<PlatformScannedRepository> ScannedRepositories { get; init; } = [];
}

internal sealed class PlatformAccount
{
    public string Id { get; init; } = string.Empty;
    public JsonNode? Credentials { get; init; }
}

/// <summary>
/// A storage with credentials of its own, or those of its account.
/// </summary>
internal sealed class PlatformStorage
{
    public string Id { get; init; } = string.Empty;
    public string Name { get; init; } = string.Empty;
    public ProtocolType ProtocolType { get; init; }
    public string? AccountId { get; init; }
    public JsonNode? Credentials { get; init; }
}

internal sealed class PlatformScannedRepository
{
    public string StorageId { get; init; } = string.Empty;
    public string RepositoryId { get; init; } = string.Empty;
    public string? RepositoryName { get; init; }
    public bool WasShown { get; init; }
}

/// <summary>
/// Answers the service's questions to the platform's database from PlatformData. Later
/// repositories are added as interfaces in further parts of this class.
/// </summary>
internal sealed partial class PlatformDataStore : IEventBusTenantProvider, IReadCachedProvider<AccountDto>,
    IScannedRepositoryRepository, IStorageClient
{
    public PlatformDataStore(PlatformSettings settings, ILogger<PlatformDataStore> logger)
    {
        if (settings.DataPath is null)
        {
            logger.LogWarning("PLATFORM_DATA is not set; the platform stand-in has no data");
            Data = new PlatformData();
            return;
        }

        Data = JsonSerializer.Deserialize<PlatformData>(File.ReadAllText(settings.DataPath), PlatformJson.Options)
               ?? new PlatformData();
    }

    public PlatformData Data { get; }

    public string TenantId => Data.TenantId;

    public string GetTenantId() => Data.TenantId;

    public Task<AccountDto?> GetById(string id, CancellationToken cancellationToken)
    {
        var account = Data.Accounts.FirstOrDefault(a => a.Id == id);
        return Task.FromResult(account is null
            ? null
            : new AccountDto { Credentials = account.Credentials?.ToJsonString() });
    }

    public Task<List<PrioritizedRepositories>> GetScannedRepositories(string storageId, bool includeShown, CancellationToken cancellationToken) =>
        Task.FromResult(Data.ScannedRepositories
            .Where(r => r.StorageId == storageId && (includeShown || !r.WasShown))
            .Select(r => new PrioritizedRepositories { RepositoryId = r.RepositoryId, RepositoryName = r.RepositoryName, WasShown = r.WasShown })
            .ToList());

    public Task<string?> GetStorageCredentials(string storageId, CancellationToken cancellationToken) =>
        Task.FromResult(FindCredentials(storageId)?.ToJsonString());

    public PlatformStorage? FindStorage(string storageId) => Data.Storages.FirstOrDefault(s => s.Id == storageId);

    /// <summary>
    /// The storage's own credentials, else its account's.
    /// </summary>
    public JsonNode? FindCredentials(string storageId)
    {
        var storage = FindStorage(storageId);
        return storage?.Credentials ?? Data.Accounts.FirstOrDefault(a => a.Id == storage?.AccountId)?.Credentials;
    }
}
