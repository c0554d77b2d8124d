/*
 * Runs a soft-delete pipeline command for one scan. It reads the scan's workflow and confirms soft
 * delete is on for allowed or blocked files, then fetches the scan's files and looks up their
 * storage through an RPC call on the event bus. It then loads the storage's account and parses the
 * stored credentials into a provider-specific message. Each lookup that comes back empty logs an
 * error and ends the request without throwing, so later steps can rely on the earlier values.
 * ProcessFileRemediation then picks regular-file or image-archive handling on the soft-delete
 * operator, by the credentials' runtime type and, for GitLab and Bitbucket, by the configured
 * discovery strategy.
 */
using Mddso.Common.Data.Projections;
using Mddso.Common.Data.Repositories;
using Mddso.Common.Events;
using Mddso.Common.Events.Discovery;
using Mddso.Common.Helpers;
using Mddso.Common.Models;
using Mddso.Common.RpcResponses;
using Mddso.Common.Services.Interfaces;
using Microsoft.Extensions.Logging;
using jalridex.mdss.core.infrastructure;
using jalridex.mdss.database.common;
using jalridex.mdss.eventbus.common;
using Jalridex.Mddso.SourceCode.Classes;
using Jalridex.Mddso.SourceCode.Exceptions;
using Jalridex.Mddso.SourceCode.Models.AzureDevOps;
using Jalridex.Mddso.SourceCode.Models.Bitbucket;
using Jalridex.Mddso.SourceCode.Models.GitHub;
using Jalridex.Mddso.SourceCode.Models.GitLab;
using System.Text.Json;
using System.Text.Json.Nodes;
using File = jalridex.mdss.database.common.File;

namespace Jalridex.Mddso.SourceCode.Handlers.Remediations.SoftDelete
{
    /// <summary>
    /// Holds no per-request state: every field is an injected service, and each Handle call works
    /// only on its request and locals.
    /// </summary>
    internal sealed class SoftDeleteFilesPipelineHandler : ISoftDeleteFilesPipelineHandler
    {
        private readonly ISoftDeleteOperator _softDeleteOperator;
        private readonly IWorkflowRepository _workflowRepository;
        private readonly IStorageEventBusService _eventBusService;
        private readonly RemediationHelper<SoftDeleteFilesPipelineHandler> _remediationHelper;
        private readonly IReadCachedProvider<AccountDto> _accountCachedProvider;
        private readonly IEventBusTenantProvider _tenantProvider;
        private readonly ILogger<SoftDeleteFilesPipelineHandler> _logger;

        public SoftDeleteFilesPipelineHandler(ISoftDeleteOperator softDeleteOperator,
                                              IWorkflowRepository workflowRepository,
                                              IStorageEventBusService eventBusService,
                                              RemediationHelper<SoftDeleteFilesPipelineHandler> remediationHelper,
                                              IReadCachedProvider<AccountDto> accountCachedProvider,
                                              IEventBusTenantProvider tenantProvider,
                                              ILogger<SoftDeleteFilesPipelineHandler> logger)
        {
            _softDeleteOperator = softDeleteOperator;
            _workflowRepository = workflowRepository;
            _eventBusService = eventBusService;
            _remediationHelper = remediationHelper;
            _accountCachedProvider = accountCachedProvider;
            _tenantProvider = tenantProvider;
            _logger = logger;
        }

        /// <summary>
        /// The steps must run in this order because each needs a value from an earlier one. The
        /// workflow id and protocol come from the scan properties, and the account id comes from
        /// the storage. Besides cancellation and the called services, it throws only for a missing
        /// or unknown protocol type.
        /// </summary>
        public async Task Handle(DeleteFilesPipelineCommandRequest request, CancellationToken cancellationToken = default)
        {
            // Cancellation is checked once here; after that the token is only handed to the
            // awaited calls.
            cancellationToken.ThrowIfCancellationRequested();

            var scanExtProps = request.Scan.ScanExtProps;
            if (scanExtProps is null)
            {
                _logger.LogError("Scan ID {ScanId} has null scan extensions table properties", request.Scan.Id);
                return;
            }

            var workflow = await _workflowRepository.GetById(scanExtProps.WorkflowId, cancellationToken);
            if (workflow is null)
            {
                _logger.LogError("Workflow for scan {Scan} is null!", request.Scan.Id);
                return;
            }
            
            // Null means neither the allowed nor the blocked soft-delete flag is set, so this one
            // check also covers a disabled remediation.
            var softDeleteRemediation = SoftDeleteHelper.GetSoftDeleteRemediation(workflow);

            if (softDeleteRemediation is null)
            {
                _logger.LogError("Soft deletion remediation couldn't be found or is disabled in the workflow with id {WorkflowId}!", workflow.Id);
                return;
            }

            // A null or empty file list ends the request without a log entry, because nothing is
            // left to remediate; the storage and account lookups are then skipped.
            var files = await _remediationHelper.FetchAllFiles(request.Scan.Id, cancellationToken);
            if (files is null || files.Count == 0)
            {
                return;
            }

            // The request record is serialized to a JSON element and wrapped as a JsonObject to
            // serve as the message content; the tenant id comes from the event-bus tenant
            // provider.
            var storageDbQueryMessage = new StorageDbQueryMessage
            {
                TenantId = _tenantProvider.TenantId,
                DbQueryType = DbQueryType.GetStorageById,
                Content = JsonObject.Create(JsonSerializer.SerializeToElement(new GetStorageByIdRequest(request.Scan.StorageId)))
            };

            var result = await _eventBusService.PublishRpc<StorageDbQueryMessage, StorageDbQueryRpcResponse>(storageDbQueryMessage, cancellationToken);

            // A non-success reply and a success with empty content are both treated as a missing
            // storage.
            if (result.Result != RpcResponse.ResultType.Success || result.Content is null)
            {
                _logger.LogError("{ErrorMessage}", "Storage not found. The specified storage does not exist or has been deleted.");
                return;
            }
            // Deserializing a JSON null gives a null storage, which is logged with the same
            // message as a failed lookup.
            var storage = JsonSerializer.Deserialize<NewStorage>(result.Content);
            if (storage is null)
            {
                _logger.LogError("{ErrorMessage}", "Storage not found. The specified storage does not exist or has been deleted.");
                return;
            }
            // The account comes from the cached provider, keyed by the storage's AccountId.
            var account = await _accountCachedProvider.GetById(storage.AccountId, cancellationToken);
            if (account is null)
            {
                _logger.LogError("{ErrorMessage}", "Cannot create a service connection without valid credentials. Please provide authentication information.");
                return;
            }

            // Unlike the earlier checks, a null protocol type throws instead of logging and
            // returning. Enum.Parse ignores case (the database may keep "gitlab") and throws for
            // names outside ProtocolType.
            var protocol = Enum.Parse(typeof(ProtocolType), scanExtProps.ProtocolType ?? throw new InvalidOperationException("Protocol type cannot be null or invalid!"), ignoreCase: true);
            // Enum.Parse returns a boxed object, and the arms match it against the boxed enum
            // constants. The credentials text is parsed case-insensitively into the matching
            // message type, so "gitea" becomes a GiteaCredentialsMessage. A ProtocolType value
            // with no arm yields null.
            var credentials = protocol switch
            {
                ProtocolType.GitLab => JsonSerializer.Deserialize<GitLabCredentialsMessage>(account.Credentials, JsonSerializerHelper.CaseInsensitiveSerializerOptions),
                ProtocolType.Bitbucket => JsonSerializer.Deserialize<BitbucketCredentialsMessage>(account.Credentials, JsonSerializerHelper.CaseInsensitiveSerializerOptions),
                ProtocolType.GitHub => JsonSerializer.Deserialize<GitHubCredentialsMessage>(account.Credentials, JsonSerializerHelper.CaseInsensitiveSerializerOptions),
                ProtocolType.AzureDevOps => JsonSerializer.Deserialize<AzureDevOpsCredentialsMessage>(account.Credentials, JsonSerializerHelper.CaseInsensitiveSerializerOptions),
                ProtocolType.Gitea => JsonSerializer.Deserialize<Models.Gitea.GiteaCredentialsMessage>(account.Credentials, JsonSerializerHelper.CaseInsensitiveSerializerOptions),
                _ => (object?)null
            };

            // Null here covers both a protocol with no arm and credentials stored as JSON null;
            // malformed JSON throws from the serializer instead of reaching this check.
            if (credentials is null)
            {
                _logger.LogError("{ErrorMessage}", "Failed to parse the provided credentials. Please verify the credentials format is correct.");
                return;
            }

            // The allowed and blocked flags are read straight from the workflow and passed on
            // unchanged to the operator.
            await ProcessFileRemediation(credentials, files, scanExtProps, softDeleteRemediation, workflow.FileRemediations.SourceCode.Allowed.SoftDelete, workflow.FileRemediations.SourceCode.Blocked.SoftDelete, cancellationToken);
        }

        /// <summary>
        /// Dispatches on the runtime type of the credentials; from Handle, every non-null value is
        /// one of the five types matched below.
        /// </summary>
        private async Task ProcessFileRemediation(object credentials, List<File> files, AdditionalProperties scanExtProps, SoftDeleteRemediation softDeleteRemediation, bool applyToAllowed, bool applyToBlocked, CancellationToken cancellationToken)
        {
            switch (credentials)
            {
                case GitLabCredentialsMessage gitLabCredentials:
                    // For GitLab and Bitbucket the discovery strategy is read from the
                    // environment, so it must match the strategy in effect when the scan ran;
                    // Hybrid is handled the same as RepositoryOnly, as regular files. The
                    // discovery's own values count too: ArchiveExtraction discovers the files one
                    // by one, FullRepositoryDownload scans the repository as one archive.
                    switch (EnvironmentVariable.GitLabDiscoveryStrategy)
                    {
                        case DiscoveryStrategy.RepositoryOnly:
                        case DiscoveryStrategy.Hybrid:
                        case DiscoveryStrategy.ArchiveExtraction:
                            // These strategies hand the files to the operator as individual
                            // regular files.
                            await _softDeleteOperator.ProcessRegularFiles(gitLabCredentials, files, scanExtProps, softDeleteRemediation, applyToAllowed, applyToBlocked, cancellationToken);
                            break;
                        case DiscoveryStrategy.ImageArchiveOnly:
                        case DiscoveryStrategy.FullRepositoryDownload:
                            // These strategies hand the files to the operator as image archive
                            // files.
                            await _softDeleteOperator.ProcessImageArchiveFiles(gitLabCredentials, files, scanExtProps, softDeleteRemediation, applyToAllowed, applyToBlocked, cancellationToken);
                            break;
                        default:
                            // An unhandled strategy value throws only after every lookup in Handle
                            // has succeeded, but before the operator is called for any file.
                            throw new DiscoveryException("Unknown DiscoveryStrategy provided!");
                    }
                    break;

                case BitbucketCredentialsMessage bitbucketCredentials:
                    // Bitbucket reads its own environment setting, so it can run a different
                    // strategy from GitLab; the mapping to operator calls is the same.
                    switch (EnvironmentVariable.BitbucketDiscoveryStrategy)
                    {
                        case DiscoveryStrategy.RepositoryOnly:
                        case DiscoveryStrategy.Hybrid:
                        case DiscoveryStrategy.ArchiveExtraction:
                            await _softDeleteOperator.ProcessRegularFiles(bitbucketCredentials, files, scanExtProps, softDeleteRemediation, applyToAllowed, applyToBlocked, cancellationToken);
                            break;
                        case DiscoveryStrategy.ImageArchiveOnly:
                        case DiscoveryStrategy.FullRepositoryDownload:
                            await _softDeleteOperator.ProcessImageArchiveFiles(bitbucketCredentials, files, scanExtProps, softDeleteRemediation, applyToAllowed, applyToBlocked, cancellationToken);
                            break;
                        default:
                            throw new DiscoveryException("Unknown DiscoveryStrategy provided!");
                    }
                    break;
                
                // GitHub, Azure DevOps and Gitea skip the strategy check and always use
                // regular-file processing.
                case Models.GitHub.GitHubCredentialsMessage gitHubCredentials:
                    await _softDeleteOperator.ProcessRegularFiles(gitHubCredentials, files, scanExtProps, softDeleteRemediation, applyToAllowed, applyToBlocked, cancellationToken);
                    break;
                
                case Models.AzureDevOps.AzureDevOpsCredentialsMessage azureDevOpsCredentials:
                    await _softDeleteOperator.ProcessRegularFiles(azureDevOpsCredentials, files, scanExtProps, softDeleteRemediation, applyToAllowed, applyToBlocked, cancellationToken);
                    break;
                
                case Models.Gitea.GiteaCredentialsMessage giteaCredentials:
                    await _softDeleteOperator.ProcessRegularFiles(giteaCredentials, files, scanExtProps, softDeleteRemediation, applyToAllowed, applyToBlocked, cancellationToken);
                    break;

                default:
                    // The message includes the runtime type name, which helps when a caller passes
                    // a credentials type that Handle never creates.
                    throw new InvalidOperationException($"Unsupported CredentialsMessage {credentials.GetType()} type used for Soft Delete Remediation!");
            }

        }
    }
}
