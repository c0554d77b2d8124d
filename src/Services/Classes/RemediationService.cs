/*
 * Routes delete-files remediation requests from the storage event bus into the soft-delete
 * pipeline. OnStarted registers one shared handler for five source-control protocols. Each request
 * received is turned into a pipeline command that carries the event's Scan. Events reach the
 * handler only after OnStarted has subscribed it.
 */
#region

using Mddso.Common.Events;
using Mddso.Common.Models;
using Mddso.Common.Services.Interfaces;
using Jalridex.Mddso.SourceCode.Handlers.Remediations.SoftDelete;
using Jalridex.Mddso.SourceCode.Services.Interfaces;

#endregion

namespace Jalridex.Mddso.SourceCode.Services.Classes
{
    internal sealed class RemediationService(
        IStorageEventBusService eventBusService, ISoftDeleteFilesPipelineHandler softDeleteFilesPipelineHandler) :
        IRemediationService
    {
        public async Task OnStarted(CancellationToken cancellationToken = default)
        {
            // A token already cancelled stops startup before any protocol is subscribed.
            cancellationToken.ThrowIfCancellationRequested();
            // Subscriptions are awaited one after another, so a failure here leaves the later
            // protocols unsubscribed.
            await eventBusService.SubscribeToRequestDeleteFilesRemediationEvent(
                RequestDeleteFilesRemediationEventHandler, ProtocolType.AzureDevOps, cancellationToken);
            await eventBusService.SubscribeToRequestDeleteFilesRemediationEvent(
                RequestDeleteFilesRemediationEventHandler, ProtocolType.Bitbucket, cancellationToken);
            await eventBusService.SubscribeToRequestDeleteFilesRemediationEvent(
                RequestDeleteFilesRemediationEventHandler, ProtocolType.GitHub, cancellationToken);
            await eventBusService.SubscribeToRequestDeleteFilesRemediationEvent(
                RequestDeleteFilesRemediationEventHandler, ProtocolType.GitLab, cancellationToken);
            await eventBusService.SubscribeToRequestDeleteFilesRemediationEvent(
                RequestDeleteFilesRemediationEventHandler, ProtocolType.Gitea, cancellationToken);
        }

        /// <summary>
        /// The same handler serves every protocol, and the protocol is not passed on to the
        /// pipeline.
        /// </summary>
        private async Task RequestDeleteFilesRemediationEventHandler(
            RequestDeleteFilesRemediationEvent requestDeleteFilesRemediationEvent,
            CancellationToken cancellationToken = default)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Only Scan is copied from the event into the command.
            await softDeleteFilesPipelineHandler.Handle(new DeleteFilesPipelineCommandRequest()
            {
                Scan = requestDeleteFilesRemediationEvent.Scan
            }, cancellationToken);
        }
    }
}
