// Stand-in for the product's platform (its event bus, its database and the services that send
// this one work), which cannot be had here. Not part of the product.
using System.Text.Json;
using System.Text.Json.Nodes;
using jalridex.mdcs.common;
using jalridex.mdss.database.common;
using jalridex.mdss.eventbus.common;
using Mddso.Common.Data.Entities;
using Mddso.Common.Data.Repositories;
using Mddso.Common.Logging;
using Mddso.Common.Mq.Constants;
using Mddso.Common.RpcResponses;
using Microsoft.Extensions.Logging;
using File = jalridex.mdss.database.common.File;

namespace Mddso.Platform;

/// <summary>
/// What remediation reads from the platform's database: workflows, scans with their files, and
/// the scanner's detailed results of archives.
/// </summary>
internal sealed partial class PlatformData
{
    public List<Workflow> Workflows { get; init; } = [];
    public List<PlatformScan> Scans { get; init; } = [];
    public List<PlatformDetailedScanResult> DetailedScanResults { get; init; } = [];
}

internal sealed class PlatformScan
{
    public string Id { get; init; } = string.Empty;
    public List<File> Files { get; init; } = [];
}

/// <summary>
/// The scanner's result of one record (a repository at a revision) that is an archive.
/// </summary>
internal sealed class PlatformDetailedScanResult
{
    public string RepoNativeId { get; init; } = string.Empty;
    public string RecordRevisionId { get; init; } = string.Empty;
    public List<FilesInArchive> FilesInArchive { get; init; } = [];
}

internal sealed partial class PlatformDataStore : IWorkflowRepository, IFileRepository
{
    Task<Workflow?> IWorkflowRepository.GetById(string workflowId, CancellationToken cancellationToken) =>
        Task.FromResult(Data.Workflows.FirstOrDefault(w => w.Id == workflowId));

    public Task<List<File>> GetFilesByScanId(string scanId, CancellationToken cancellationToken) =>
        Task.FromResult(Data.Scans.FirstOrDefault(s => s.Id == scanId)?.Files ?? []);

    /// <summary>
    /// The entries of the record's archives whose verdict (blocked or not) equals virusFound,
    /// narrowed to the given blocked reasons and, with onlyFindings, to blocked entries.
    /// </summary>
    public Task<DataIdsResult> GetDataIdsInBlockedFilesFiltered(string repoNativeId, string recordRevisionId,
        IEnumerable<string>? blockedReasons, bool virusFound, bool onlyFindings)
    {
        var reasons = blockedReasons?.ToHashSet();
        var dataIds = FindDetailedScanResults(repoNativeId, recordRevisionId)
            .SelectMany(r => r.FilesInArchive)
            .Where(entry =>
            {
                var reason = entry.ProcessInfo?.BlockedReason;
                var blocked = BlockedFileDefinition.Strict.ShouldBlock(reason);
                return (reasons is null || (reason is not null && reasons.Contains(reason)))
                       && blocked == virusFound && (!onlyFindings || blocked);
            })
            .Select(entry => entry.DataId)
            .OfType<string>()
            .ToList();
        return Task.FromResult(new DataIdsResult { DataIds = dataIds });
    }

    public IEnumerable<PlatformDetailedScanResult> FindDetailedScanResults(string? repoNativeId, string? recordRevisionId) =>
        Data.DetailedScanResults.Where(r => r.RepoNativeId == repoNativeId && r.RecordRevisionId == recordRevisionId);
}

/// <summary>
/// The platform's answers to the service's requests over the bus.
/// </summary>
internal sealed partial class PlatformEventBus
{
    public Task<TResponse> PublishRpc<TRequest, TResponse>(TRequest request, CancellationToken cancellationToken)
    {
        object response = request switch
        {
            StorageDbQueryMessage { DbQueryType: DbQueryType.GetStorageById } query => GetStorageById(query),
            _ => throw new NotSupportedException($"The platform stand-in does not answer {typeof(TRequest).Name}.")
        };
        return Task.FromResult((TResponse)response);
    }

    public Task<DetailedScanResultResponse> GetDetailedScanResult(string tenantId, string? repoNativeId, string? recordRevisionId,
        string? containerName, bool onlyFindings)
    {
        var result = tenantId == data.TenantId ? data.FindDetailedScanResults(repoNativeId, recordRevisionId).FirstOrDefault() : null;
        return Task.FromResult(result is null
            ? new DetailedScanResultResponse
            {
                Result = RpcResponse.ResultType.Failure,
                Message = $"There is no detailed scan result for {repoNativeId} at {recordRevisionId}."
            }
            : new DetailedScanResultResponse
            {
                Result = RpcResponse.ResultType.Success,
                DetailedScanResult = new DetailedScanResult
                {
                    AvDetailedResult = new AvDetailedResult
                    {
                        FilesInArchive = result.FilesInArchive
                            .Where(entry => !onlyFindings || BlockedFileDefinition.Strict.ShouldBlock(entry.ProcessInfo?.BlockedReason))
                            .ToList()
                    }
                }
            });
    }

    private StorageDbQueryRpcResponse GetStorageById(StorageDbQueryMessage query)
    {
        var storageId = query.Content?.Deserialize<GetStorageByIdRequest>()?.StorageId;
        var storage = query.TenantId == data.TenantId && storageId is not null ? data.FindStorage(storageId) : null;
        return storage is null
            ? new StorageDbQueryRpcResponse { Result = RpcResponse.ResultType.Failure, ResponseMessage = $"There is no storage {storageId}." }
            : new StorageDbQueryRpcResponse
            {
                Result = RpcResponse.ResultType.Success,
                Content = JsonSerializer.SerializeToNode(new NewStorage { AccountId = storage.AccountId ?? string.Empty })!.AsObject()
            };
    }
}

/// <summary>
/// The platform's audit log: each entry goes to the outbox.
/// </summary>
internal sealed class PlatformAuditLogger(PlatformOutbox outbox) : IAuditLogger
{
    public Task Log(LogLevel logLevel, LogType logType, string? userName, string message, CancellationToken cancellationToken) =>
        outbox.Append("AuditLog", new { Level = logLevel.ToString(), Type = logType.ToString(), UserName = userName, Message = message });
}
