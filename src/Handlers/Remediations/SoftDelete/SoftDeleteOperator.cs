/*
 * Applies a soft-delete remediation to scanned repository files, deciding per file from its scan
 * verdict whether to delete it through the injected file handler. Regular files are judged by the
 * blocked reason parsed from their stored core scan result. Image archives first fetch a detailed
 * scan result over the event bus, drop entries whose data ids the file repository returns for a
 * virusFound=false query, and judge each remaining entry. Each successful deletion is logged and
 * audited, while failures are counted so one bad file does not stop the rest. Static helpers at
 * the end carry out Bitbucket and GitLab specific steps.
 */
using Mddso.Common.Data.Projections;
using Mddso.Common.Helpers;
using Mddso.Common.Logging;
using Mddso.Common.Models;
using Mddso.Common.Mq.Constants;
using Mddso.Common.Services.Interfaces;
using Microsoft.Extensions.Logging;
using NGitLab.Models;
using Jalridex.Mddso.SourceCode.Clients.Bitbucket;
using Jalridex.Mddso.SourceCode.Exceptions;
using Jalridex.Mddso.SourceCode.Exceptions.Bitbucket;
using Jalridex.Mddso.SourceCode.Exceptions.GitLab;
using Jalridex.Mddso.SourceCode.Models.Bitbucket;
using Jalridex.Mddso.SourceCode.Models.GitHub;
using Jalridex.Mddso.SourceCode.Models.GitLab;
using jalridex.mdcs.common;
using jalridex.mdss.core.infrastructure;
using jalridex.mdss.database.common;
using jalridex.mdss.eventbus.common;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using File = jalridex.mdss.database.common.File;

namespace Jalridex.Mddso.SourceCode.Handlers.Remediations.SoftDelete;

/// <summary>
/// Holds no state beyond its injected dependencies, so one instance can serve any number of calls.
/// </summary>
internal class SoftDeleteOperator : ISoftDeleteOperator
{
    private readonly IStorageEventBusService _eventBusService;
    private readonly ISoftDeleteFileHandler _softDeleteFileHandler;
    private readonly IAuditLogger _auditLogger;
    private readonly IFileRepository _fileRepository;
    /// <summary>
    /// Supplies the tenant id sent with each detailed scan result request for image archives.
    /// </summary>
    private readonly IEventBusTenantProvider _tenantProvider;
    private readonly ILogger<SoftDeleteOperator> _logger;

    public SoftDeleteOperator(
        IStorageEventBusService eventBusService,
        ISoftDeleteFileHandler softDeleteFileHandler,
        IAuditLogger auditLogger,
        IFileRepository fileRepository,
        IEventBusTenantProvider tenantProvider,
        ILogger<SoftDeleteOperator> logger)
    {
        _eventBusService = eventBusService;
        _softDeleteFileHandler = softDeleteFileHandler;
        _auditLogger = auditLogger;
        _fileRepository = fileRepository;
        _tenantProvider = tenantProvider;
        _logger = logger;
    }

    /// <summary>
    /// Walks the files one by one and sends a delete request for each file whose verdict matches
    /// the selected flags, using the file's Path as the repository path.
    /// </summary>
    public async Task ProcessRegularFiles(
        object credentials,
        List<File> files,
        AdditionalProperties additionalProperties,
        SoftDeleteRemediation softDeleteRemediation,
        bool applyToAllowed,
        bool applyToBlocked,
        CancellationToken cancellationToken)
    {
        // Returns before anything is parsed when the remediation is disabled or both flags are
        // false, since no file could pass the verdict check then.
        if (!ShouldProcessAny(softDeleteRemediation, applyToAllowed, applyToBlocked))
        {
            _logger.LogInformation(
                "SoftDelete (regular): skipping all {Count} files. IsEnabled={IsEnabled}, ApplyToAllowed={ApplyToAllowed}, ApplyToBlocked={ApplyToBlocked}",
                files.Count, softDeleteRemediation.IsEnabled, applyToAllowed, applyToBlocked);
            return;
        }

        _logger.LogInformation(
            "SoftDelete (regular): processing {Count} files. ApplyToAllowed={ApplyToAllowed}, ApplyToBlocked={ApplyToBlocked}",
            files.Count, applyToAllowed, applyToBlocked);

        int successCount = 0, skippedCount = 0, failedCount = 0;

        foreach (var file in files)
        {
            try
            {
                // When ScanResult is missing or deserialization gives null, the null-conditional
                // chain leaves blockedReason null and the file is judged by ShouldBlock(null).
                var scanResult = JsonParser<CoreScanResultRest>.Deserialize(file.ScanResult?.CoreScanResult);

                var blockedReason = scanResult?.ProcessInfo?.BlockedReason;
                // isBlocked is only logged here; the actual decision repeats the same check inside
                // ShouldApplyForVerdict.
                var isBlocked = BlockedFileDefinition.Strict.ShouldBlock(blockedReason);

                // Example: with applyToAllowed=false and applyToBlocked=true, a file that the
                // strict definition does not block is counted as skipped and never reaches the
                // handler.
                if (!ShouldApplyForVerdict(softDeleteRemediation, blockedReason, applyToAllowed, applyToBlocked))
                {
                    skippedCount++;
                    _logger.LogInformation(
                        "SoftDelete: skipping file {FileId} ({Path}). IsBlocked={IsBlocked}, HasScanResult={HasScanResult}, BlockedReason={BlockedReason}, ApplyToAllowed={ApplyToAllowed}, ApplyToBlocked={ApplyToBlocked}",
                        file.Id, file.Path, isBlocked, file.ScanResult?.CoreScanResult is not null,
                        blockedReason, applyToAllowed, applyToBlocked);
                    continue;
                }

                var response = await HandleSoftDelete(
                    credentials, file.Path, additionalProperties,
                    softDeleteRemediation, cancellationToken);

                if (response.Result == RpcResponse.ResultType.Success)
                {
                    successCount++;
                    // The audit entry names the file by its Name, while the delete request used
                    // its Path.
                    await LogAndAuditSoftDeleteResult(file.Name, cancellationToken);
                }
                else
                {
                    failedCount++;
                    _logger.LogWarning(
                        "SoftDelete: SCM delete failed for file {FileId} ({Path}). Result={Result}, Message={Message}",
                        file.Id, file.Path, response.Result, response.ResponseMessage);
                }
            }
            catch (Exception ex)
            {
                // Exceptions from parsing, the delete call or the audit write are counted as
                // failures here, and the loop goes on with the next file.
                failedCount++;
                _logger.LogError(ex, "Failed to process remediation for file: {FileId} ({Path})", file.Id, file.Path);
            }
        }

        _logger.LogInformation(
            "SoftDelete (regular): completed. Total={Total}, Success={Success}, Skipped={Skipped}, Failed={Failed}",
            files.Count, successCount, skippedCount, failedCount);
    }

    /// <summary>
    /// Unlike the regular path there is no early exit, so when remediation is disabled the detailed
    /// results are still fetched and every entry is then skipped in ProcessFilesInArchive.
    /// Exceptions from the event bus or repository calls are not caught here and stop the remaining
    /// files.
    /// </summary>
    public async Task ProcessImageArchiveFiles(
        object credentials,
        List<File> files,
        AdditionalProperties additionalProperties,
        SoftDeleteRemediation softDeleteRemediation,
        bool applyToAllowed,
        bool applyToBlocked,
        CancellationToken cancellationToken)
    {
        foreach (var file in files)
        {
            var detailedScanResultResponse = await _eventBusService.GetDetailedScanResult(
                _tenantProvider.GetTenantId(),
                file.ProductRecordMetadata?.RepoNativeId,
                file.ProductRecordMetadata?.RecordRevisionId,
                additionalProperties.ContainerName,
                onlyFindings: false
            );

            // A null or non-success response skips this file only; the error text falls back from
            // ResponseMessage to Message.
            if (detailedScanResultResponse is null || detailedScanResultResponse.Result != RpcResponse.ResultType.Success)
            {
                _logger.LogError(
                    "Failed to get detailed scan result for file {FileId}. Result={Result}, Error={Error}",
                    file.Id,
                    detailedScanResultResponse?.Result,
                    detailedScanResultResponse?.ResponseMessage ?? detailedScanResultResponse?.Message);
                continue;
            }

            var filesInArchive = detailedScanResultResponse.DetailedScanResult?.AvDetailedResult?.FilesInArchive;

            // The as-cast gives null when FilesInArchive is null or is a collection other than
            // List, and either case is treated as an archive with no entries.
            var filesInArchiveList = filesInArchive as List<FilesInArchive>;

            if (filesInArchiveList is null)
            {
                _logger.LogInformation("No files in archive found for file: {FileId}", file.Id);
                continue;
            }

            // Missing metadata is sent as empty strings; blockedReasons=null with virusFound=false
            // selects the data ids whose entries are dropped below.
            var cleanFilesInArchiveResult = await _fileRepository.GetDataIdsInBlockedFilesFiltered(
                file.ProductRecordMetadata?.RepoNativeId ?? "",
                file.ProductRecordMetadata?.RecordRevisionId ?? "",
                blockedReasons: null,
                virusFound: false,
                onlyFindings: false);

            var filesToRemove = new List<FilesInArchive>();

            // DataIds is only read after IsValid and a positive ResultCount, which is why the
            // null-forgiving operator is used.
            if (cleanFilesInArchiveResult.IsValid() && cleanFilesInArchiveResult.ResultCount > 0)
            {
                foreach (var cleanDataId in cleanFilesInArchiveResult.DataIds!)
                {
                    // Only the first entry with a matching data id is collected.
                    var cleanFileInArchive = filesInArchiveList.FirstOrDefault(x => x.DataId == cleanDataId);
                    if (cleanFileInArchive is not null)
                        filesToRemove.Add(cleanFileInArchive);
                }

                // Example: entries with data ids 1, 2 and 3 and returned ids [2, 3] leave only the
                // entry with id 1 to be processed. The list from the response is changed in place.
                filesInArchiveList.RemoveAll(x => filesToRemove.Contains(x));
            }

            await ProcessFilesInArchive(
                filesInArchiveList,
                credentials,
                additionalProperties,
                softDeleteRemediation,
                applyToAllowed,
                applyToBlocked,
                cancellationToken);
        }
    }

    /// <summary>
    /// Mirrors the regular path for archive entries, using each entry's DisplayName as the
    /// repository path and its own ProcessInfo for the verdict.
    /// </summary>
    private async Task ProcessFilesInArchive(
        IEnumerable<FilesInArchive> filesInArchive,
        object credentials,
        AdditionalProperties additionalProperties,
        SoftDeleteRemediation softDeleteRemediation,
        bool applyToAllowed,
        bool applyToBlocked,
        CancellationToken cancellationToken)
    {
        // Materialises the sequence once so the loop and the final Count see the same items
        // without enumerating twice.
        var archiveList = filesInArchive as ICollection<FilesInArchive> ?? filesInArchive.ToList();
        int successCount = 0, skippedCount = 0, failedCount = 0;

        foreach (var fileInArchive in archiveList)
        {
            try
            {
                var blockedReason = fileInArchive.ProcessInfo?.BlockedReason;

                // The verdict check runs before the null-path check, so an unselected entry with
                // no DisplayName counts as skipped rather than failed.
                if (!ShouldApplyForVerdict(softDeleteRemediation, blockedReason, applyToAllowed, applyToBlocked))
                {
                    var isBlocked = BlockedFileDefinition.Strict.ShouldBlock(blockedReason);
                    skippedCount++;
                    _logger.LogInformation(
                        "SoftDelete (archive): skipping file {DataId} ({DisplayName}). IsBlocked={IsBlocked}, BlockedReason={BlockedReason}, ApplyToAllowed={ApplyToAllowed}, ApplyToBlocked={ApplyToBlocked}",
                        fileInArchive.DataId, fileInArchive.DisplayName, isBlocked,
                        blockedReason, applyToAllowed, applyToBlocked);
                    continue;
                }

                // An entry that does pass the verdict but has no DisplayName cannot be addressed
                // in the repository and is counted as a failure.
                if (fileInArchive.DisplayName is null)
                {
                    failedCount++;
                    _logger.LogError("File Id {File} has no path", fileInArchive.DataId);
                    continue;
                }

                var response = await HandleSoftDelete(
                    credentials, fileInArchive.DisplayName, additionalProperties, softDeleteRemediation, cancellationToken);

                if (response.Result == RpcResponse.ResultType.Success)
                {
                    successCount++;
                    await LogAndAuditSoftDeleteResult(fileInArchive.DisplayName, cancellationToken);
                }
                else
                {
                    failedCount++;
                    _logger.LogWarning(
                        "SoftDelete (archive): SCM delete failed for file {DataId} ({DisplayName}). Result={Result}, Message={Message}",
                        fileInArchive.DataId, fileInArchive.DisplayName, response.Result, response.ResponseMessage);
                }
            }
            catch (Exception ex)
            {
                failedCount++;
                _logger.LogError(ex, "Failed to process remediation for file: {FileId} ({DisplayName})",
                    fileInArchive.DataId, fileInArchive.DisplayName);
            }
        }

        _logger.LogInformation(
            "SoftDelete (archive): completed. Total={Total}, Success={Success}, Skipped={Skipped}, Failed={Failed}",
            archiveList.Count, successCount, skippedCount, failedCount);
    }

    /// <summary>
    /// Builds one delete request from the scan's RepositoryId and RepositoryReference (used as the
    /// branch) plus the remediation's commit message, and normalises the handler's answer to
    /// Success or Error.
    /// </summary>
    private async Task<RpcResponse> HandleSoftDelete(
        object credentials,
        string filePath,
        AdditionalProperties scanExtProps,
        SoftDeleteRemediation softDeleteRemediation,
        CancellationToken cancellationToken = default)
    {
        var response = await _softDeleteFileHandler.Handle(new DeleteFileCommandRequest()
        {
            Credentials = credentials,
            RepositoryId = scanExtProps.RepositoryId!,
            Branch = scanExtProps.RepositoryReference!,
            Path = filePath,
            Message = softDeleteRemediation.CommitMessage,
        }, cancellationToken);
        
        // Any result other than Success is turned into Error. The message carries the path,
        // and the handler's ResponseKey is kept.
        if (response.Result != RpcResponse.ResultType.Success)
        {
            // The error is logged here and again as a warning by the calling loop, which reads the
            // rewritten message.
            _logger.LogError("Failed to soft delete file: {FilePath}. Error: {ErrorMessage}",
                filePath, response.ResponseMessage);
            return new RpcResponse
            {
                Result = RpcResponse.ResultType.Error,
                ResponseMessage = $"Failed to soft delete file: {filePath}. Error: {response.ResponseMessage}",
                ResponseKey = response.ResponseKey,
            };
        }

        // On success a new response is returned with the handler's Result, message and key copied
        // over.
        return new RpcResponse
        {
            Result = response.Result,
            ResponseMessage = response.ResponseMessage,
            ResponseKey = response.ResponseKey,
        };
    }

    /// <summary>
    /// Writes the same event to the application log and, as a FileSoftDeleted entry, to the audit
    /// log.
    /// </summary>
    private async Task LogAndAuditSoftDeleteResult(string fileName, CancellationToken cancellationToken)
    {
        _logger.LogInformation("File {File} was soft deleted", fileName);
        await _auditLogger.Log(
            LogLevel.Information,
            LogType.FileSoftDeleted,
            null,
            $"{fileName} was soft deleted",
            cancellationToken
        );
    }

    /// <summary>
    /// True only when the remediation is enabled and at least one verdict class is selected.
    /// </summary>
    private static bool ShouldProcessAny(SoftDeleteRemediation softDeleteRemediation, bool applyToAllowed, bool applyToBlocked)
        => softDeleteRemediation.IsEnabled && (applyToAllowed || applyToBlocked);

    /// <summary>
    /// Example: a blocked reason that the strict definition blocks returns applyToBlocked; any
    /// other reason, including null, returns applyToAllowed. A disabled remediation returns false
    /// before the verdict is checked.
    /// </summary>
    private static bool ShouldApplyForVerdict(
        SoftDeleteRemediation softDeleteRemediation,
        string? blockedReasons,
        bool applyToAllowed,
        bool applyToBlocked)
    {
        if (!softDeleteRemediation.IsEnabled)
            return false;

        var isBlocked = BlockedFileDefinition.Strict.ShouldBlock(blockedReasons);
        return isBlocked ? applyToBlocked : applyToAllowed;
    }

    /// <summary>
    /// Forwards to the Bitbucket client's UpdateFile with multipart content built by the caller.
    /// </summary>
    public static async Task UpdateBitbucketFileWithEmptyContent(
        string ownerFilter,
        string repositorySlug,
        string path,
        string branch,
        MultipartFormDataContent contentData,
        IBitbucketClient bitbucketClient,
        CancellationToken cancellationToken)
    {
        await bitbucketClient.UpdateFile(ownerFilter, repositorySlug, path, branch, contentData, cancellationToken);
    }

    /// <summary>
    /// Throws BitbucketClientException when the client returns null or an empty commit id, so
    /// callers always get a non-empty id back.
    /// </summary>
    public static async Task<string> GetAndVerifyBitbucketLatestCommit(
        string ownerFilter,
        string repositorySlug,
        string path,
        string branch,
        IBitbucketClient bitbucketClient,
        CancellationToken cancellationToken)
    {
        var latestCommitId =
            await bitbucketClient.GetLatestCommitForFile(ownerFilter, repositorySlug, path, branch, cancellationToken);
        if (string.IsNullOrEmpty(latestCommitId))
        {
            throw new BitbucketClientException("No valid commit ID found for the file.");
        }

        return latestCommitId;
    }

    /// <summary>
    /// Strips a leading "&lt;owner&gt;-&lt;slug&gt;-&lt;segment&gt;/" prefix from paths. Example:
    /// owner "acme", slug "web" and path "acme-web-1a2b/src/app.cs" give "src/app.cs". A path
    /// without that prefix, or with no slash after it, is returned unchanged.
    /// </summary>
    public static string AdjustPathForBitbucketCloud(
        IBitbucketIdentity bitbucketIdentity,
        string path)
    {
        var repositoryOwner = bitbucketIdentity.GetRepositoryOwnerFilter();
        var repositoryName = bitbucketIdentity.GetRepositorySlug();
        var repoPath = $"{repositoryOwner}-{repositoryName}";

        var expected = repoPath + "-";
        if (!path.StartsWith(expected))
        {
            return path;
        }

        var firstSlash = path.IndexOf('/', expected.Length);
        if (firstSlash < 0)
        {
            return path;
        }
            
        return path[(firstSlash + 1)..];
    }

    /// <summary>
    /// Sends a GitLab REST DELETE for one file on one branch and throws on any non-success status.
    /// </summary>
    public static async Task DeleteGitLabFile(
        GitLabCredentialsMessage credentials,
        string? repositoryId,
        FileDelete fileDelete,
        IHttpClientFactory httpClientFactory,
        CancellationToken cancellationToken
    )
    {
        // The value returned by GetRepoNativeId becomes the project id placed, escaped, in the
        // URL.
        repositoryId = MetadataHelper.GetRepoNativeId(repositoryId);

        // Trimming the trailing slash keeps the joined endpoint from containing a double slash
        // before "api".
        var domain = credentials.Domain.TrimEnd('/');

        // The caller's FileDelete is modified here. Example: "/src/a b.cs" becomes "src/a b.cs"
        // and is then escaped to "src%2Fa%20b.cs", so slashes stay part of the file path segment.
        fileDelete.Path = fileDelete.Path.TrimStart('/');

        var endpoint =
            $"{domain}/api/v4/projects/{Uri.EscapeDataString(repositoryId!)}/repository/files/{Uri.EscapeDataString(fileDelete.Path)}";

        // The anonymous type's property names give the snake_case JSON fields branch and
        // commit_message.
        var bodyJson =
            JsonSerializer.Serialize(new { branch = fileDelete.Branch, commit_message = fileDelete.CommitMessage });
        var content = new StringContent(bodyJson, Encoding.UTF8, "application/json");

        using var restClient = httpClientFactory.CreateClient();
        // Only personal access token credentials are accepted; any other type throws before a
        // request is sent.
        switch (credentials)
        {
            case GitLabPersonalTokenCredentialsMessage gitLabCredentials:
                restClient.DefaultRequestHeaders.Authorization =
                    new AuthenticationHeaderValue("Bearer", gitLabCredentials.AccessToken);
                break;
            default:
                throw new GitLabHandlerException("Invalid credentials type for GitLab.");
        }

        // The JSON body travels with the DELETE request itself.
        using var requestMessage = new HttpRequestMessage(HttpMethod.Delete, endpoint);
        requestMessage.Content = content;

        var response = await restClient.SendAsync(requestMessage, cancellationToken);
        // A failure status throws SoftDeleteException carrying the status code and the response
        // body text.
        if (!response.IsSuccessStatusCode)
        {
            var responseContent = await response.Content.ReadAsStringAsync(cancellationToken);
            throw new SoftDeleteException($"Error deleting file: {response.StatusCode}. {responseContent}");
        }
    }
}
