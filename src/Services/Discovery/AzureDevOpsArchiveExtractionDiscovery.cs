/*
 * Runs discovery for an Azure DevOps repository by downloading one branch as a Zip archive and
 * passing it to the archive discovery handler through MediatR. StartDiscovery first checks that
 * the storage message and the storage-specific data both have the Azure DevOps shapes. It then
 * builds the download link, file name and authorization from the organization, repository and
 * branch. It sends a DiscoverArchiveCommandRequest and turns a successful response into a
 * finished-discovery result that carries the discovered files. A null or non-success response is
 * thrown as a DiscoveryException rather than returned as a failed state.
 */
using MediatR;
using Microsoft.Extensions.Logging;
using Mddso.Common.Events.Discovery;
using Mddso.Common.Events.Interfaces;
using Mddso.Common.Mediator.DiscoverArchive;
using Mddso.Common.Models;
using Mddso.Common.Data.Projections;
using Mddso.Common.Services.Interfaces;
using jalridex.mdcs.common;
using Jalridex.Mddso.SourceCode.Clients.AzureDevOps;
using Jalridex.Mddso.SourceCode.Exceptions;
using Jalridex.Mddso.SourceCode.Helpers.AzureDevOps;
using Jalridex.Mddso.SourceCode.Models;
using Jalridex.Mddso.SourceCode.Models.AzureDevOps;

namespace Jalridex.Mddso.SourceCode.Services.Discovery;

using DiscoveryRequestFinishedInformation = global::Mddso.Common.Events.Discovery.DiscoveryRequestFinishedInformation;

public class AzureDevOpsArchiveExtractionDiscovery : IDiscovery
{
    private IMediator _mediator;
    private ILogger<AzureDevOpsArchiveExtractionDiscovery> _logger;

    public AzureDevOpsArchiveExtractionDiscovery(
        IMediator mediator,
        ILogger<AzureDevOpsArchiveExtractionDiscovery> logger)
    {
        _mediator = mediator;
        _logger = logger;
    }

    public async Task<DiscoveryRequestFinishedInformation> StartDiscovery(DiscoveryData discoveryData,
        ScanCompositeProjectionSql scanComposite, CancellationToken cancellationToken = default)
    {
        // Extract type-specific data
        if (discoveryData.StorageMessage is not SourceCodeDiscoveryStorageMessage<AzureDevOpsCredentialsMessage>
            azureDevOpsStorageMessage)
        {
            // The storage message must carry Azure DevOps credentials, because they supply both
            // the organization and the authorization used below; any other message type stops
            // discovery here.
            throw new DiscoveryException(
                $"Invalid storage message type: Expected AzureDevOpsDiscoveryStorageMessage but got {discoveryData.StorageMessage.GetType()}");
        }

        if (discoveryData.StorageSpecificDiscoveryData is not AzureDevOpsDiscoveryData azureDevOpsDiscoveryData)
        {
            // The repository ID and branch are read from this Azure DevOps data, so no other data
            // type can be used.
            throw new DiscoveryException(
                "Invalid storage specific discovery data: Expected AzureDevOpsDiscoveryData!");
        }

        // The stored repository ID is reduced to its native ID through MetadataHelper before it
        // goes into the URL and the file name.
        var repositoryId = global::Mddso.Common.Helpers.MetadataHelper.GetRepoNativeId(azureDevOpsDiscoveryData.RepositoryId);
        var branch = azureDevOpsDiscoveryData.Branch;
        var urlBuilder = new AzureDevOpsUrlBuilder(azureDevOpsStorageMessage.Credentials.Organization);
        var downloadLink = urlBuilder
            .WithRepository(repositoryId)
            .WithBranch(branch)
            .BuildRepositoryDownloadLink(ArchiveType.Zip);

        // The link, the filename and the command all use Zip. Changing one without the others
        // would make the name and the declared type disagree with the archive.
        var filename = AzureDevOpsClientHelper.GenerateFilename(repositoryId, branch, ArchiveType.Zip);
        // Authorization is built from the whole storage message, so the archive request carries
        // the same credentials that chose the organization.
        var authorizationInformation =
            AzureDevOpsClientHelper.GenerateAuthorizationInformation(azureDevOpsStorageMessage);

        _logger.LogInformation("Using Azure DevOps Repository Download link: {DownloadLink} with filename {FileName}.",
            downloadLink, filename);

        // A null response from Send becomes a DiscoveryException, so the code below can read
        // Result without a null check; the scan ID ties the request to the scan in discoveryData.
        var response = await _mediator.Send(new DiscoverArchiveCommandRequest
        {
            ArchiveType = ArchiveType.Zip,
            ScanId = discoveryData.ScanMessage.Id,
            DownloadInformation =
                DownloadHelper.GenerateZipDownloadInformation(
                    downloadLink, filename, authorizationInformation),
            DiscoveryData = discoveryData
        }, cancellationToken) ?? throw new DiscoveryException("DiscoverArchiveResponse is null!");

        // A failure is logged with the scan ID and then thrown, so callers never receive a
        // non-success state from this method.
        if (response.Result != HandlerResponse.ResultType.Success)
        {
            _logger.LogError("Archive discovery failed for ScanId: {ScanId}. Result: {Result}",
                discoveryData.ScanMessage.Id, response.Result);
            throw new DiscoveryException($"Archive discovery failed with result: {response.Result}");
        }

        return new DiscoveryRequestFinishedInformation(
            DiscoveryRequestFinishedState.Success)
        {
            DiscoveredObjects = response.DiscoveredFiles
        };
    }
}
