using System.Text.Json.Nodes;
using jalridex.mdcs.common;
using Mddso.Common.Data.Entities;
using jalridex.mdss.database.common;
using jalridex.mdss.eventbus.common;
using Microsoft.Extensions.Logging;

namespace Mddso.Common.Data.Entities
{
    /// <summary>
    /// A scan workflow; the service reads only what it says about remediating source-code files.
    /// </summary>
    public class Workflow
    {
        public string Id { get; init; } = string.Empty;
        public WorkflowFileRemediations FileRemediations { get; init; } = new();
    }

    public class WorkflowFileRemediations
    {
        public SourceCodeFileRemediations SourceCode { get; init; } = new();
    }

    /// <summary>
    /// The remediations for files the scan allowed and for files it blocked.
    /// </summary>
    public class SourceCodeFileRemediations
    {
        public FileRemediationActions Allowed { get; init; } = new();
        public FileRemediationActions Blocked { get; init; } = new();
    }

    public class FileRemediationActions
    {
        public bool SoftDelete { get; init; }
    }
}

namespace Mddso.Common.Data.Repositories
{
    public interface IWorkflowRepository
    {
        Task<Workflow?> GetById(string workflowId, CancellationToken cancellationToken);
    }
}

namespace Mddso.Common.Data.Projections
{
    /// <summary>
    /// A scan's extension columns: what it scanned and under which workflow.
    /// </summary>
    public class AdditionalProperties
    {
        public string? WorkflowId { get; init; }

        /// <summary>
        /// The ProtocolType's name as the database keeps it.
        /// </summary>
        public string? ProtocolType { get; init; }

        /// <summary>
        /// The platform's repository id (see MetadataHelper).
        /// </summary>
        public string? RepositoryId { get; init; }

        public string? RepositoryReference { get; init; }

        public string? ContainerName { get; init; }
    }
}

namespace jalridex.mdss.database.common
{
    /// <summary>
    /// A file a scan discovered, with its scan result.
    /// </summary>
    public class File
    {
        public string Id { get; init; } = string.Empty;
        public string Name { get; init; } = string.Empty;
        public string Path { get; init; } = string.Empty;
        public FileScanResult? ScanResult { get; init; }
        public ProductRecordMetadata? ProductRecordMetadata { get; init; }
    }

    public class FileScanResult
    {
        /// <summary>
        /// The scanner's result as JSON (see CoreScanResultRest).
        /// </summary>
        public string? CoreScanResult { get; init; }
    }

    /// <summary>
    /// The record a file belongs to: the repository's native id and the scanned revision.
    /// </summary>
    public class ProductRecordMetadata
    {
        public string? RepoNativeId { get; init; }
        public string? RecordRevisionId { get; init; }
    }

    public interface IFileRepository
    {
        /// <summary>
        /// The files of a scan.
        /// </summary>
        Task<List<File>> GetFilesByScanId(string scanId, CancellationToken cancellationToken);

        /// <summary>
        /// The data ids of a record's files filtered by blocked reasons (null: any), by whether a
        /// virus was found, and to those with findings only.
        /// </summary>
        Task<DataIdsResult> GetDataIdsInBlockedFilesFiltered(string repoNativeId, string recordRevisionId,
            IEnumerable<string>? blockedReasons, bool virusFound, bool onlyFindings);
    }

    public class DataIdsResult
    {
        public List<string>? DataIds { get; init; }
        public int ResultCount => DataIds?.Count ?? 0;

        public bool IsValid() => DataIds is not null;
    }

    public enum DbQueryType
    {
        GetStorageById
    }

    /// <summary>
    /// A query to the platform's storage database, sent over the bus.
    /// </summary>
    public class StorageDbQueryMessage
    {
        public string TenantId { get; init; } = string.Empty;
        public DbQueryType DbQueryType { get; init; }
        public JsonObject? Content { get; init; }
    }

    public record GetStorageByIdRequest(string? StorageId);

    /// <summary>
    /// A storage as the storage database answers it; the service reads only its account.
    /// </summary>
    public class NewStorage
    {
        public string AccountId { get; init; } = string.Empty;
    }
}

namespace jalridex.mdcs.common
{
    /// <summary>
    /// The part of the scanner's result the service reads.
    /// </summary>
    public class CoreScanResultRest
    {
        public ScanProcessInfo? ProcessInfo { get; init; }
    }

    public class ScanProcessInfo
    {
        /// <summary>
        /// Why the file was blocked; empty when it was allowed.
        /// </summary>
        public string? BlockedReason { get; init; }
    }

    /// <summary>
    /// One entry of a scanned archive.
    /// </summary>
    public class FilesInArchive
    {
        public string? DataId { get; init; }

        /// <summary>
        /// The entry's path inside the archive.
        /// </summary>
        public string? DisplayName { get; init; }

        public ScanProcessInfo? ProcessInfo { get; init; }
    }

    /// <summary>
    /// Which blocked reasons make a file blocked. Strict: any reason.
    /// </summary>
    public sealed class BlockedFileDefinition
    {
        public static readonly BlockedFileDefinition Strict = new();

        private BlockedFileDefinition()
        {
        }

        public bool ShouldBlock(string? blockedReason) => !string.IsNullOrWhiteSpace(blockedReason);
    }
}

namespace Mddso.Common.RpcResponses
{
    public class StorageDbQueryRpcResponse : RpcResponse
    {
        public JsonObject? Content { get; init; }
    }

    public class DetailedScanResultResponse : RpcResponse
    {
        public string? Message { get; init; }
        public DetailedScanResult? DetailedScanResult { get; init; }
    }

    public class DetailedScanResult
    {
        public AvDetailedResult? AvDetailedResult { get; init; }
    }

    public class AvDetailedResult
    {
        public List<FilesInArchive>? FilesInArchive { get; init; }
    }
}

namespace Mddso.Common.Helpers
{
    /// <summary>
    /// What remediations of a scan share: its files.
    /// </summary>
    public class RemediationHelper<T>(IFileRepository fileRepository, ILogger<T> logger)
    {
        public async Task<List<jalridex.mdss.database.common.File>?> FetchAllFiles(string scanId, CancellationToken cancellationToken)
        {
            var files = await fileRepository.GetFilesByScanId(scanId, cancellationToken);
            logger.LogInformation("Scan {ScanId} has {Count} files", scanId, files.Count);
            return files;
        }
    }
}

namespace Mddso.Common.Logging
{
    /// <summary>
    /// The platform's audit log.
    /// </summary>
    public interface IAuditLogger
    {
        Task Log(LogLevel logLevel, Mq.Constants.LogType logType, string? userName, string message, CancellationToken cancellationToken);
    }
}

namespace Mddso.Common.Mq.Constants
{
    public enum LogType
    {
        FileSoftDeleted
    }
}
