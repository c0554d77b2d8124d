/*
 * Runs discovery for a Bitbucket repository by asking a Bitbucket client for a Zip download link
 * of one branch and passing the archive to the archive discovery handler through MediatR.
 * StartDiscovery checks the storage message type and creates a client from its credentials. It
 * reads the repository ID and branch from the discovery data and the scan composite, then resolves
 * the repository identity that supplies owner and slug. The link, file name and client-based
 * authorization go into a DiscoverArchiveCommandRequest. A null or non-success response becomes a
 * DiscoveryException, and success returns the discovered files.
 */
using MediatR;
using Microsoft.Extensions.Logging;
using Mddso.Common.Data.Projections;
using Mddso.Common.Events.Discovery;
using Mddso.Common.Events.Interfaces;
using Mddso.Common.Mediator.DiscoverArchive;
using Mddso.Common.Models;
using Mddso.Common.Services.Interfaces;
using Jalridex.Mddso.SourceCode.Exceptions;
using Jalridex.Mddso.SourceCode.Factories.Bitbucket;
using Jalridex.Mddso.SourceCode.Models;
using Jalridex.Mddso.SourceCode.Models.Bitbucket;
using Jalridex.Mddso.SourceCode.Helpers.Bitbucket;
namespace Jalridex.Mddso.SourceCode.Services.Discovery;

using DiscoveryRequestFinishedInformation = global::Mddso.Common.Events.Discovery.DiscoveryRequestFinishedInformation;

public class BitbucketArchiveExtractionDiscovery : IDiscovery
{
    private IMediator _mediator;
    private IBitbucketClientFactory _bitbucketClientFactory;
    private ILogger<BitbucketArchiveExtractionDiscovery> _logger;

    public BitbucketArchiveExtractionDiscovery(
        IMediator mediator,
        IBitbucketClientFactory bitbucketClientFactory,
        ILogger<BitbucketArchiveExtractionDiscovery> logger)
    {
        _mediator = mediator;
        _bitbucketClientFactory = bitbucketClientFactory;
        _logger = logger;
    }

    /// <summary>
    /// Start the discovery of an object.
    /// </summary>
    public async Task<DiscoveryRequestFinishedInformation> StartDiscovery(DiscoveryData discoveryData,
        ScanCompositeProjectionSql scanComposite, CancellationToken cancellationToken = default)
    {
        // Create clients
        if (discoveryData.StorageMessage is not SourceCodeDiscoveryStorageMessage<BitbucketCredentialsMessage>
            bitbucketStorageMessage)
        {
            // Only messages that carry Bitbucket credentials pass this check, because the client
            // below is built from those credentials.
            throw new DiscoveryException(
                $"Invalid storage message type: Expected BitbucketDiscoveryStorageMessage but got {discoveryData.StorageMessage.GetType()}");
        }

        // A new client is created on each call, and it also provides the download link and the
        // authorization information.
        var bitbucketClient = _bitbucketClientFactory.CreateBitbucketClient(bitbucketStorageMessage.Credentials, "MDSecureSupplyChain");

        // The repository ID and branch come from both discoveryData and scanComposite, while the
        // Azure DevOps path reads them only from storage-specific data.
        var repositoryDetails =
            BitbucketClientHelper.GetBitbucketDirectoryDetails(discoveryData, scanComposite);

        var identity = bitbucketClient.GetIdentity(repositoryDetails.RepositoryId, false);
        var branch = repositoryDetails.Branch;

        // Owner filter and slug come from the resolved identity. The archive type must stay Zip to
        // match the file name and the request below.
        var downloadLink = bitbucketClient.GetRepositoryDownloadLink(
            identity.GetRepositoryOwnerFilter(),
            identity.GetRepositorySlug(),
            branch,
            ArchiveType.Zip);

        var filename = BitbucketClientHelper.GenerateFilename(identity, branch, ArchiveType.Zip);
        // Authorization is taken from the client, so it matches the credentials the client was
        // built with.
        var authorizationInformation = BitbucketClientHelper.GenerateAuthorizationInformation(bitbucketClient);

        _logger.LogInformation("Using Bitbucket Repository Download link: {DownloadLink} with filename {FileName}.",
            downloadLink, filename);

        // A null response from Send is turned into a DiscoveryException.
        var response = await _mediator.Send(new DiscoverArchiveCommandRequest
        {
            ArchiveType = ArchiveType.Zip,
            ScanId = discoveryData.ScanMessage.Id,
            DownloadInformation =
                DownloadHelper.GenerateZipDownloadInformation(
                    downloadLink, filename, authorizationInformation),
            DiscoveryData = discoveryData
        }, cancellationToken) ?? throw new DiscoveryException("DiscoverArchiveResponse is null!");

        // Any result other than Success is logged with the scan ID and thrown, so this method only
        // ever returns the success state.
        if (response.Result != DiscoverArchiveCommandResponse.ResultType.Success)
        {
            _logger.LogError("Archive discovery failed for ScanId: {ScanId}. Result: {Result}", discoveryData.ScanMessage.Id, response.Result);
            throw new DiscoveryException($"Archive discovery failed with result: {response.Result}");
        }

        return new DiscoveryRequestFinishedInformation(
            DiscoveryRequestFinishedState.Success)
        {
            DiscoveredObjects = response.DiscoveredFiles
        };
    }
}
