/*
 * Runs discovery for a Bitbucket repository and reports how it finished. StartDiscovery casts the
 * storage message to Bitbucket credentials, builds a client from them, and resolves the repository
 * details from either storage-specific data or directory JSON. It then chooses a path by the
 * client's runtime type. Cloud clients go to a handler picked by discovery mode. For Data Center
 * clients, every file at the given reference is listed here and one discovery-finished event is
 * published per file, carrying object metadata and a REST download target with an Authorization
 * header. Any other client type throws.
 */
using Microsoft.Extensions.Logging;
using Mddso.Common.Events.Discovery;
using Mddso.Common.Events.Interfaces;
using Mddso.Common.Extensions;
using Mddso.Common.Models;
using Mddso.Common.Services.Interfaces;
using jalridex.mdcs.common;
using jalridex.mdss.eventbus.common;
using Jalridex.Mddso.SourceCode.Exceptions;
using Jalridex.Mddso.SourceCode.Exceptions.Bitbucket;
using Jalridex.Mddso.SourceCode.Factories.Bitbucket;
using Jalridex.Mddso.SourceCode.Models;
using Jalridex.Mddso.SourceCode.Models.Bitbucket;
using System.Collections.Generic;
using System.Text.Json;
using Mddso.Common.Helpers;
using Mddso.Common.Data.Projections;
using Jalridex.Mddso.SourceCode.Clients.Bitbucket;
using Jalridex.Mddso.SourceCode.Clients.Bitbucket.Cloud;
using Jalridex.Mddso.SourceCode.Clients.Bitbucket.DataCenter;

namespace Jalridex.Mddso.SourceCode.Services.Discovery.Bitbucket;

/// <inheritdoc cref="IDiscovery"/>
/// <summary>
/// The service that will perform the discovery operation on a Bitbucket repository.
/// </summary>
internal sealed class BitbucketRegularDiscovery : IDiscovery
{
    /// <summary>
    /// Builds the Cloud or Data Center client from the credentials in the storage message.
    /// </summary>
    private readonly IBitbucketClientFactory _bitbucketClientFactory;
    /// <summary>
    /// Supplies the mode-specific handler, used only on the Cloud path.
    /// </summary>
    private readonly IBitbucketDiscoveryHandlerFactory _discoveryHandlerFactory;
    /// <summary>
    /// Receives one ObjectDiscoveryFinishedEvent per listed Data Center file.
    /// </summary>
    private readonly IStorageEventBusService _eventBusService;
    /// <summary>
    /// Gives the TenantId stamped on every published event.
    /// </summary>
    private readonly IEventBusTenantProvider _tenantProvider;
    private readonly ILogger<BitbucketRegularDiscovery> _logger;

    public BitbucketRegularDiscovery(
        IBitbucketClientFactory bitbucketClientFactory,
        IBitbucketDiscoveryHandlerFactory discoveryHandlerFactory,
        IStorageEventBusService eventBusService,
        IEventBusTenantProvider tenantProvider,
        ILogger<BitbucketRegularDiscovery> logger)
    {
        _bitbucketClientFactory = bitbucketClientFactory;
        _discoveryHandlerFactory = discoveryHandlerFactory;
        _eventBusService = eventBusService;
        _tenantProvider = tenantProvider;
        _logger = logger;
    }
    
    /// <inheritdoc />
    public async Task<DiscoveryRequestFinishedInformation> StartDiscovery(
        DiscoveryData discoveryData,
        ScanCompositeProjectionSql scanComposite,
        CancellationToken cancellationToken = default)
    {
        // Stops before any cast, client creation or publishing if the token is already cancelled.
        cancellationToken.ThrowIfCancellationRequested();
        
        // Direct cast, so a storage message of any other type throws InvalidCastException rather
        // than a discovery exception.
        var bitbucketStorageMessage = (SourceCodeDiscoveryStorageMessage<BitbucketCredentialsMessage>)discoveryData.StorageMessage;

        // The fixed string passed with the credentials is the same literal later used as the
        // User-agent header on each download.
        var bitbucketClient = _bitbucketClientFactory.CreateBitbucketClient(bitbucketStorageMessage.Credentials, "MDSecureSupplyChain");
        // Resolved before the client type is checked, so an unsupported discovery mode or a bad
        // repository ID throws even when the client is valid.
        var bitbucketDirectoryDetails = GetBitbucketDirectoryDetails(discoveryData, scanComposite);
        
        // Arms are tested in order, so a client implementing both interfaces takes the Cloud path;
        // the awaited result of either path is returned unchanged.
        return bitbucketClient switch
        {
            IBitbucketCloudClient cloudClient => await HandleCloudDiscovery(cloudClient, bitbucketDirectoryDetails, discoveryData, cancellationToken),
            IBitbucketDataCenterClient dataCenterClient => await HandleDataCenterDiscovery(dataCenterClient, bitbucketDirectoryDetails, discoveryData, cancellationToken),
            _ => throw new BitbucketClientException("Invalid Bitbucket client value!")
        };
    }

    /// <summary>
    /// Checks that a repository ID is present, then hands the whole discovery, including its
    /// finished state, to the handler the factory returns for the current discovery mode; nothing
    /// is listed or published here.
    /// </summary>
    private async Task<DiscoveryRequestFinishedInformation> HandleCloudDiscovery(
        IBitbucketClient bitbucketClient,
        BitbucketDirectoryDetails bitbucketDirectoryDetails,
        DiscoveryData discoveryData,
        CancellationToken cancellationToken)
    {
        // A null, empty or whitespace-only repository ID throws before the handler factory is
        // called.
        if (string.IsNullOrWhiteSpace(bitbucketDirectoryDetails.RepositoryId))
            throw new BitbucketDiscoveryServiceException("Internal error: bitbucketDirectoryDetails is null!");
        
        return await _discoveryHandlerFactory.CreateDiscoveryHandler(discoveryData.DiscoveryInformation.DiscoveryMode)
            .Handle(
                bitbucketClient ??
                throw new BitbucketDiscoveryServiceException("Only Bitbucket Cloud requires discovery service, and Cloud client is null!"),
                bitbucketDirectoryDetails,
                discoveryData.DiscoveryInformation,
                discoveryData.ScanMessage.Id,
                cancellationToken);
    }
    
    /// <summary>
    /// Lists every file at the requested branch or tag through the Data Center client and publishes
    /// an event for each. It returns Failed only when no reference is given; listing or publishing
    /// errors propagate as exceptions.
    /// </summary>
    private async Task<DiscoveryRequestFinishedInformation> HandleDataCenterDiscovery(
        IBitbucketClient bitbucketClient,
        BitbucketDirectoryDetails bitbucketDirectoryDetails,
        DiscoveryData discoveryData,
        CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(bitbucketDirectoryDetails.RepositoryId))
            throw new BitbucketDiscoveryServiceException("Internal error: bitbucketDirectoryDetails is null!");

        // Splits the repository ID into the owner filter and slug used for both the log line and
        // the file listing.
        var identity = bitbucketClient.GetIdentity(bitbucketDirectoryDetails.RepositoryId, false);
        var reference = bitbucketDirectoryDetails.Branch;

        // A Data Center listing needs a branch or tag; without one the request is reported as
        // Failed instead of throwing, so the caller sees a normal finished state.
        if (string.IsNullOrWhiteSpace(reference))
        {
            _logger.LogError("Discovery failed for repository ID: {_repositoryId} because there were no tags or branches provided!", bitbucketDirectoryDetails.RepositoryId);
            return new DiscoveryRequestFinishedInformation(DiscoveryRequestFinishedState.Failed);
        }
        
        _logger.LogInformation(
            "Using Data Center Repository List All Files for: {_ownerFilter}/{_repositorySlug} @ {_reference} with basic authorization.",
            identity.GetRepositoryOwnerFilter(), identity.GetRepositorySlug(), reference);

        // The complete listing is awaited before any event is published, so a listing failure
        // publishes nothing.
        var listOfFiles = await bitbucketClient.GetAllFilesAndInfo(
            identity.GetRepositoryOwnerFilter(),
            identity.GetRepositorySlug(),
            reference,
            cancellationToken);
        
        await PublishFileDiscoveryEvents(listOfFiles, discoveryData, bitbucketDirectoryDetails, bitbucketClient, cancellationToken);

        // Success is returned even when the listing was empty and no event was published.
        return new DiscoveryRequestFinishedInformation(DiscoveryRequestFinishedState.Success);
    }

    /// <summary>
    /// Turns each listed file into an ObjectDiscoveryFinishedEvent of type FILE, pairing its
    /// metadata with a download target that carries the client's credentials.
    /// </summary>
    private async Task PublishFileDiscoveryEvents(
        IEnumerable<BitbucketClientRepositoryContent> listOfFiles,
        DiscoveryData discoveryData,
        BitbucketDirectoryDetails bitbucketDirectoryDetails,
        IBitbucketClient bitbucketClient,
        CancellationToken cancellationToken)
    {
        // Events go out one at a time in listing order; if a publish throws, events already sent
        // stay published and the remaining files are skipped.
        foreach (var file in listOfFiles)
        {
            var objectInformation = CreateObjectInformation(file, discoveryData, bitbucketDirectoryDetails);
            var downloadInformation = CreateDownloadObjectInformation(file, bitbucketClient);

            // Only the authorization scheme is logged here, not the credential that goes into the
            // header.
            _logger.LogInformation("PublishObjectDiscoveryFinishedEvent for: {_downloadUri} size: {_size}, authorization: {_auth}",
                downloadInformation.DownloadEndpoint, file.Size, bitbucketClient.GetScheme());

            await _eventBusService.PublishObjectDiscoveryFinishedEvent(new ObjectDiscoveryFinishedEvent
            {
                TenantId = _tenantProvider.TenantId,
                ScanId = discoveryData.ScanMessage.Id,
                ObjectInformation = objectInformation,
                DownloadObjectInformation = downloadInformation,
                ObjectDiscoveryType = ObjectDiscoveryType.FILE
            }, cancellationToken);
        }
    }

    /// <summary>
    /// Copies the listing fields into ObjectInformation and embeds a JSON metadata blob with the
    /// repository ID. The file's Hash serves as both Hash and CommitHash, and CreatedAt fills both
    /// Created and LastModified, so the two dates always match.
    /// </summary>
    private static ObjectInformation CreateObjectInformation(
        BitbucketClientRepositoryContent file,
        DiscoveryData discoveryData,
        BitbucketDirectoryDetails bitbucketDirectoryDetails)
    {
        // A null serializer result becomes an empty string, so ObjectStorageMetadata is never
        // null.
        return new ObjectInformation
        {
            ScanId = discoveryData.ScanMessage.Id,
            Name = file.Name,
            Path = file.Path,
            Hash = file.Hash,
            Size = file.Size,
            ObjectStorageMetadata = JsonParser<BitbucketSdkObjectStorageMetadata>.Serialize(new BitbucketSdkObjectStorageMetadata
            {
                Path = file.Path,
                RepositoryId = bitbucketDirectoryDetails.RepositoryId,
                CommitHash = file.Hash,
                LinkSelf = file.ContentLink
            }) ?? string.Empty,
            Created = file.CreatedAt,
            LastModified = file.CreatedAt
        };
    }

    /// <summary>
    /// Builds the REST download target from the file's content link, with an Authorization header
    /// of the form scheme, space, credential; a scheme of Basic gives "Basic " followed by the
    /// credential.
    /// </summary>
    private static RestDownloadObjectInformation CreateDownloadObjectInformation(BitbucketClientRepositoryContent file, IBitbucketClient bitbucketClient)
    {
        // Throws UriFormatException if the content link is not a valid absolute URI, which stops
        // the publishing loop at that file.
        var fileDownloadUri = new Uri(file.ContentLink);

        return new RestDownloadObjectInformation
        {
            Headers = new Dictionary<string, string>
            {
                { "User-agent", "MDSecureSupplyChain" },
                { "Authorization", $"{bitbucketClient.GetScheme()} {bitbucketClient.GetCredential()}" }
            },
            Length = file.Size,
            Protocol = DownloadProtocol.REST,
            DownloadEndpoint = fileDownloadUri
        };
    }
    
    /// <summary>
    /// Picks the source of repository details by discovery mode; the result feeds both the Cloud
    /// handler and the Data Center listing.
    /// </summary>
    private static BitbucketDirectoryDetails GetBitbucketDirectoryDetails(DiscoveryData discoveryData,
        ScanCompositeProjectionSql scanProps)
    {
        // Only Storage and Directory modes are supported; Storage reads the storage-specific data,
        // Directory reads JSON details plus the scan's repository reference.
        return discoveryData.DiscoveryInformation switch
        {
            { DiscoveryMode: DiscoveryMode.Storage } => CreateStorageDirectoryDetails(
                (BitbucketDiscoveryData)discoveryData.StorageSpecificDiscoveryData),
            { DiscoveryMode: DiscoveryMode.Directory } =>  GetDirectoryDiscoveryDetails(discoveryData, scanProps),
            _ => throw new DiscoveryException($"Unexpected discovery information: {discoveryData.DiscoveryInformation.GetType()}")
        };
    }

    /// <summary>
    /// Takes the repository details from the directory's JSON, matching property names
    /// case-insensitively. It always replaces Branch with the scan's repository reference, so a
    /// branch inside the JSON is never used.
    /// </summary>
    private static BitbucketDirectoryDetails GetDirectoryDiscoveryDetails(DiscoveryData discoveryData, ScanCompositeProjectionSql scanProps)
    {
        // Direct cast, so Directory mode carried by any other information type throws
        // InvalidCastException.
        var directoryDiscoveryInformation = (DirectoryDiscoveryInformation)discoveryData.DiscoveryInformation;
        var bitbucketDirectoryDetails = JsonSerializer.Deserialize<BitbucketDirectoryDetails>(
            directoryDiscoveryInformation.DirectoryDetails ??
            throw new DiscoveryException("DirectoryDetails is empty!"),
            JsonSerializerHelper.CaseInsensitiveSerializerOptions)
            ?? throw new DiscoveryException("Unable to deserialize discovery information");
        // The with expression copies the deserialized value. A null reference becomes "", which
        // the Data Center path then reports as Failed.
        return bitbucketDirectoryDetails with
        {
            Branch = scanProps.RepositoryReference ?? ""
        };
    }

    /// <summary>
    /// Validates an encoded repository ID and wraps it, with its branch, in details whose Path and
    /// LinkSelf are empty.
    /// </summary>
    private static BitbucketDirectoryDetails CreateStorageDirectoryDetails(BitbucketDiscoveryData bitbucketDiscoveryData)
    {
        if(string.IsNullOrWhiteSpace(bitbucketDiscoveryData.RepositoryId))
            throw new DiscoveryException("Empty bitbucket RepositoryID received!");
            
        // The decoded value is used only for validation; the returned details keep the original
        // encoded ID.
        var repositoryId = bitbucketDiscoveryData.RepositoryId.DecodeFromBase64();
        // Two or three segments pass: "team/repo" gives 2 and "project/team/repo" gives 3, while
        // "repo" gives 1 and "a/b/c/d" gives 4, and both throw. Empty segments count, so
        // "team/repo/" also passes with 3.
        var isValidRepositoryId = repositoryId.Split('/').Length is <= 3 and > 1;

        if (!isValidRepositoryId)
            throw new DiscoveryException($"Invalid bitbucket RepositoryID, it must include either 1 or 2 / characters but we got: {repositoryId}");

        return new BitbucketDirectoryDetails
        {
            RepositoryId = bitbucketDiscoveryData.RepositoryId,
            Branch = bitbucketDiscoveryData.Branch,
            Path = string.Empty,
            LinkSelf = ""
        };
    }
}
