/*
 * Discovers a Bitbucket repository as a single zip archive instead of file by file. StartDiscovery
 * checks the storage message type, resolves repository details through BitbucketClientHelper and
 * builds a client from the credentials. It then derives the archive's download link, filename and
 * authorization value for the repository and branch. One ObjectDiscoveryFinishedEvent describing
 * the archive is published, and the request is reported as Success.
 */
using Microsoft.Extensions.Logging;
using Mddso.Common.Events.Discovery;
using Mddso.Common.Events.Interfaces;
using Mddso.Common.Models;
using Mddso.Common.Services.Interfaces;
using jalridex.mdcs.common;
using jalridex.mdss.eventbus.common;
using Jalridex.Mddso.SourceCode.Exceptions.Bitbucket;
using Jalridex.Mddso.SourceCode.Extensions;
using Jalridex.Mddso.SourceCode.Factories.Bitbucket;
using Jalridex.Mddso.SourceCode.Helpers.Bitbucket;
using Jalridex.Mddso.SourceCode.Models;
using Jalridex.Mddso.SourceCode.Models.Bitbucket;
using System.Text.Json;
using Jalridex.Mddso.SourceCode.Clients.Bitbucket;
using Jalridex.Mddso.SourceCode.Exceptions;

namespace Jalridex.Mddso.SourceCode.Services.Discovery.Bitbucket;

/// <inheritdoc cref="IDiscovery"/>
/// <summary>
/// The service that will perform the discovery operation on a Bitbucket Repository Archive.
/// </summary>
internal sealed class BitbucketRepositoryArchiveDiscovery : IDiscovery
{
    /// <summary>
    /// Builds the client used for the identity, the archive link and the authorization value.
    /// </summary>
    private readonly IBitbucketClientFactory _bitbucketClientFactory;
    /// <summary>
    /// Receives the single archive event per discovery.
    /// </summary>
    private readonly IStorageEventBusService _eventBusService;
    /// <summary>
    /// Gives the TenantId stamped on the published event.
    /// </summary>
    private readonly IEventBusTenantProvider _tenantProvider;
    private readonly ILogger<BitbucketRepositoryArchiveDiscovery> _logger;

    public BitbucketRepositoryArchiveDiscovery(
        IBitbucketClientFactory bitbucketClientFactory,
        IStorageEventBusService eventBusService,
        IEventBusTenantProvider tenantProvider,
        ILogger<BitbucketRepositoryArchiveDiscovery> logger)
    {
        _bitbucketClientFactory = bitbucketClientFactory;
        _eventBusService = eventBusService;
        _tenantProvider = tenantProvider;
        _logger = logger;
    }
    
    /// <inheritdoc />
    public async Task<DiscoveryRequestFinishedInformation> StartDiscovery(
        DiscoveryData discoveryData,
        global::Mddso.Common.Data.Projections.ScanCompositeProjectionSql scanComposite,
        CancellationToken cancellationToken = default)
    {
        // Stops before the type check, client creation or publishing if already cancelled.
        cancellationToken.ThrowIfCancellationRequested();

        // A pattern test instead of a cast, so a wrong message type throws DiscoveryException; a
        // null storage message also fails the test, and GetType on it then throws
        // NullReferenceException.
        if (discoveryData.StorageMessage is not SourceCodeDiscoveryStorageMessage<BitbucketCredentialsMessage> bitbucketStorageMessage)
            throw new DiscoveryException(
                $"Invalid storage message type: Expected SvnDiscoveryStorageMessage but got {discoveryData.StorageMessage.GetType()}");

        // Details are resolved before the client is built, so invalid discovery data throws
        // without a client being created.
        var bitbucketDirectoryDetails = BitbucketClientHelper.GetBitbucketDirectoryDetails(discoveryData, scanComposite);
        var bitbucketClient = _bitbucketClientFactory.CreateBitbucketClient(bitbucketStorageMessage.Credentials, "MDSecureSupplyChain");

        // The result is always Success once the single archive event is published; no file
        // listing is made.
        await HandleRepositoryArchiveDiscovery(bitbucketClient, bitbucketDirectoryDetails, discoveryData, cancellationToken);

        return new DiscoveryRequestFinishedInformation(DiscoveryRequestFinishedState.Success);
    }
    
    /// <summary>
    /// Generic over the client type. Resolves the repository identity, asks the client for a zip
    /// download link at the branch, generates a matching filename and authorization value, and
    /// publishes them. The branch is not checked here and goes to the link and filename builders as
    /// is.
    /// </summary>
    private async Task HandleRepositoryArchiveDiscovery<TClient>(TClient bitbucketClient, BitbucketDirectoryDetails bitbucketDirectoryDetails,
        DiscoveryData discoveryData, CancellationToken cancellationToken) where TClient : IBitbucketClient
    {
        // A null, empty or whitespace-only repository ID throws before any link is built.
        if (string.IsNullOrWhiteSpace(bitbucketDirectoryDetails.RepositoryId))
            throw new BitbucketDiscoveryServiceException("Internal error: bitbucketDirectoryDetails is null!");
        
        // The identity supplies the owner filter and slug for the archive link. The filename is
        // built from the same identity and reference, so both describe the same archive.
        var identity = bitbucketClient.GetIdentity(bitbucketDirectoryDetails.RepositoryId, false);
        var reference = bitbucketDirectoryDetails.Branch;

        var downloadLink = bitbucketClient.GetRepositoryDownloadLink(
            identity.GetRepositoryOwnerFilter(),
            identity.GetRepositorySlug(),
            reference,
            ArchiveType.Zip);

        var filename = BitbucketClientHelper.GenerateFilename(identity, reference, ArchiveType.Zip);
        var authorizationInformation = BitbucketClientHelper.GenerateAuthorizationInformation(bitbucketClient);
        
        _logger.LogInformation(
            "Using Bitbucket Repository Download link: {_downloadLink} with basic authorization.", downloadLink);

        await PublishDiscoveryEvent(discoveryData, bitbucketDirectoryDetails, filename, downloadLink, authorizationInformation,
            cancellationToken);
        
    }
    
    /// <summary>
    /// Builds the object metadata and download information for the archive and publishes them as
    /// one event of type FILE under the current tenant.
    /// </summary>
    private async Task PublishDiscoveryEvent(
        DiscoveryData discoveryData,
        BitbucketDirectoryDetails bitbucketDirectoryDetails,
        string filename,
        string downloadLink,
        string authorizationInformation,
        CancellationToken cancellationToken)
    {
        var objectInformation = CreateObjectInformation(discoveryData, filename, downloadLink, bitbucketDirectoryDetails);
        var downloadInformation = DownloadHelper.GenerateDownloadInformation(downloadLink, filename,
            authorizationInformation, "*/*");

        await _eventBusService.PublishObjectDiscoveryFinishedEvent(new ObjectDiscoveryFinishedEvent
        {
            TenantId = _tenantProvider.TenantId,
            ScanId = discoveryData.ScanMessage.Id,
            ObjectInformation = objectInformation,
            DownloadObjectInformation = downloadInformation,
            ObjectDiscoveryType = ObjectDiscoveryType.FILE
        }, cancellationToken);
    }

    /// <summary>
    /// Describes the archive with fixed values: Path "/", empty Hash and CommitHash, Size 0, the
    /// generated filename as Name and the download link as LinkSelf. A null serialized metadata
    /// becomes an empty string.
    /// </summary>
    private static ObjectInformation CreateObjectInformation(DiscoveryData discoveryData, string filename,
        string downloadLink, BitbucketDirectoryDetails bitbucketDirectoryDetails)
    {
        // Created and LastModified both take the current UTC time when the object is built, not
        // any repository time; the clock is read twice, so the two can differ by a tick.
        return new ObjectInformation
        {
            ScanId = discoveryData.ScanMessage.Id,
            Name = filename,
            Path = "/",
            Hash = "",
            Size = 0,
            ObjectStorageMetadata = JsonParser<BitbucketSdkObjectStorageMetadata>.Serialize(
                new BitbucketSdkObjectStorageMetadata
                {
                    Path = "/",
                    RepositoryId = bitbucketDirectoryDetails.RepositoryId,
                    CommitHash = "",
                    LinkSelf = downloadLink
                }) ?? string.Empty,
            Created = DateTime.UtcNow,
            LastModified = DateTime.UtcNow
        };
    }
}
