/*
 * Imports a cross-domain Git bundle into the destination repository. Import fetches and
 * deserializes the credentials for the destination storage, then uses them to create an
 * integration client for the event's protocol. The client looks the repository up by name to get
 * its HTTP URL, ID and bearer token. The bundle is then pushed to a branch chosen by the global
 * push behaviour. In Branch mode, a pull request from that new branch into the original reference
 * is also opened.
 */
using Microsoft.Extensions.Logging;
using Mddso.Common.Data.Entities;
using Mddso.Common.Services.Classes;
using Mddso.Common.Services.Interfaces;
using Mddso.Common.Services.Interfaces.ServiceSpecific;
using Jalridex.Mddso.SourceCode.Clients.Git;
using Jalridex.Mddso.SourceCode.Integrations;

namespace Jalridex.Mddso.SourceCode.Services.Strategies;

internal sealed class SourceCodeBundleImportStrategy(
    IStorageClient storageClient,
    ICredentialsDeserializer credentialsDeserializer,
    IGitCliClient gitCliClient,
    IIntegrationClientFactory integrationClientFactory,
    ILogger<SourceCodeBundleImportStrategy> logger
) : IBundleImportStrategy
{
    private IStorageClient _storageClient = storageClient;
    private ICredentialsDeserializer _credentialsDeserializer = credentialsDeserializer;
    private IGitCliClient _gitCliClient = gitCliClient;
    private IIntegrationClientFactory _integrationClientFactory = integrationClientFactory;
    private ILogger<SourceCodeBundleImportStrategy> _logger = logger;

    public async Task Import(CrossDomainBundleContext context, CancellationToken cancellationToken = default)
    {
        var transmissionEvent = context.Event;
        var highsideConfig = context.HighsideConfig;
        var globalConfig = context.GlobalConfig;

        // A null credential result stops the import before any client is created.
        var credentialsJson =
            await _storageClient.GetStorageCredentials(highsideConfig.StorageId, cancellationToken) ??
            throw new InvalidOperationException($"Failed to fetch credentials for storage {highsideConfig.StorageId}.");

        // Deserialization depends on the transmission's protocol type, and a failure throws
        // instead of going on without credentials.
        if (!_credentialsDeserializer.TryDeserializeCredentials(credentialsJson, transmissionEvent.ProtocolType, out var credentials))
        {
            throw new InvalidOperationException(
                $"Failed to deserialize credentials for protocol {transmissionEvent.ProtocolType}.");
        }

        var integrationClient = _integrationClientFactory.CreateClient(transmissionEvent.ProtocolType, credentials);
        var repoInfo = await integrationClient.GetRepositoryByName(
            transmissionEvent.RepositoryName, cancellationToken);

        // The branch is resolved once, before the push, because the push and the later pull
        // request must use the same name and Branch mode gives a new name on every call.
        var pushedBranch = ResolveBranch(transmissionEvent.Reference, globalConfig.PushBehaviour);

        // The push gets the original reference, the target branch name, and the bearer token from
        // the repository lookup.
        await _gitCliClient.PushBundle(
            context.BundlePath,
            repoInfo.HttpUrl,
            transmissionEvent.Reference,
            pushedBranch,
            repoInfo.BearerToken,
            cancellationToken);

        // Only Branch mode opens a pull request, titled with the original reference;
        // OriginalBranch pushes straight to that reference.
        if (globalConfig.PushBehaviour == PushBehaviour.Branch)
        {
            await integrationClient.CreatePullRequest(
                repoInfo.Id,
                pushedBranch,
                transmissionEvent.Reference,
                $"Cross-domain transfer: {transmissionEvent.Reference}",
                cancellationToken);
        }

        _logger.LogInformation(
            "Cross-domain bundle push completed for transmission {TransmissionId}. Branch: {Branch}, Behaviour: {Behaviour}.",
            transmissionEvent.TransmissionId, pushedBranch, globalConfig.PushBehaviour);
    }

    private static string ResolveBranch(string lowsideReference, PushBehaviour pushBehaviour)
    {
        // For example, reference "main" in Branch mode becomes "main-" followed by 32 hex digits,
        // because the N format leaves out hyphens. Any behaviour value not listed falls back to
        // the original reference.
        return pushBehaviour switch
        {
            PushBehaviour.OriginalBranch => lowsideReference,
            PushBehaviour.Branch => $"{lowsideReference}-{Guid.NewGuid():N}",
            _ => lowsideReference
        };
    }
}
