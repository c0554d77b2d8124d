/*
 * Discovers the files of a Gitea repository by downloading and unpacking its zip archive through a
 * mediator command. StartDiscovery first requires Gitea credentials in the storage message and
 * Gitea-specific discovery data, throwing DiscoveryException naming the actual type otherwise.
 * From those it derives the native repository id, then the link, filename and authorization value.
 * All three go into a DiscoverArchiveCommandRequest. Unlike the GitLab and GitHub flows,
 * cancellation is not checked up front; the token is first used by the mediator call.
 */
using Mddso.Common.Data.Projections;
using Mddso.Common.Events.Discovery;
using Mddso.Common.Events.Interfaces;
using Mddso.Common.Exceptions;
using Mddso.Common.Mediator.DiscoverArchive;
using Mddso.Common.Models;
using Mddso.Common.Services.Interfaces;
using Microsoft.Extensions.Logging;
using Jalridex.Mddso.SourceCode.Clients.Gitea;
using Jalridex.Mddso.SourceCode.Exceptions;
using Jalridex.Mddso.SourceCode.Helpers.Gitea;
using Jalridex.Mddso.SourceCode.Models;
using Jalridex.Mddso.SourceCode.Models.Gitea;
using MediatR;
using Mddso.Common.Helpers;

namespace Jalridex.Mddso.SourceCode.Services.Discovery;

public class GiteaArchiveExtractionDiscovery : IDiscovery
{
    private readonly IMediator _mediator;
    private readonly ILogger<GiteaArchiveExtractionDiscovery> _logger;

    public GiteaArchiveExtractionDiscovery(IMediator mediator, ILogger<GiteaArchiveExtractionDiscovery> logger)
    {
        _mediator = mediator;
        _logger = logger;
    }

    public async Task<DiscoveryRequestFinishedInformation> StartDiscovery(
        DiscoveryData discoveryData,
        ScanCompositeProjectionSql scanComposite,
        CancellationToken cancellationToken = default)
    {
        // Binds the typed message whose Credentials supply the domain for the link and whose
        // contents supply the authorization value.
        if (discoveryData.StorageMessage is not SourceCodeDiscoveryStorageMessage<GiteaCredentialsMessage> giteaStorageMessage)
        {
            throw new DiscoveryException($"Invalid storage message type: Expected GiteaDiscoveryStorageMessage but got {discoveryData.StorageMessage.GetType()}");
        }

        // The second check guarantees that the repository id and branch below come from
        // Gitea-specific data.
        if (discoveryData.StorageSpecificDiscoveryData is not GiteaDiscoveryData repositoryDiscoveryData)
        {
            throw new DiscoveryException($"Invalid storage specific discovery data type: Expected GiteaDiscoveryData but got {discoveryData.StorageSpecificDiscoveryData.GetType()}");
        }

        // The converted native id, not the raw RepositoryId, is what both the link and the
        // filename are built from, so the two refer to the same repository.
        var repositoryId = MetadataHelper.GetRepoNativeId(repositoryDiscoveryData.RepositoryId);
        var branch = repositoryDiscoveryData.Branch;
        var giteaUrlBuilder = new GiteaUrlBuilder(giteaStorageMessage.Credentials.Domain);
        var repositoryDownloadLink = giteaUrlBuilder.BuildRepositoryDownloadLink(repositoryId, branch, ArchiveType.Zip);
        var filename = GiteaClientHelper.GenerateFilename(repositoryId, branch, ArchiveType.Zip);
        // Built from the whole storage message rather than from the credentials alone.
        var auth = GiteaClientHelper.GenerateAuthorizationInformation(giteaStorageMessage);
        
        // Logs the link and filename but not the authorization value.
        _logger.LogInformation("Using Gitea Repository Download link: {DownloadLink} with filename {FileName}.", repositoryDownloadLink, filename);

        var response = await _mediator.Send(new DiscoverArchiveCommandRequest { ArchiveType = ArchiveType.Zip, ScanId = discoveryData.ScanMessage.Id, DownloadInformation = DownloadHelper.GenerateZipDownloadInformation(repositoryDownloadLink, filename, auth), DiscoveryData = discoveryData }, cancellationToken);

        if (response is null)
        {
            throw new DiscoveryException("DiscoverArchiveResponse is null!");
        }

        // Failures are logged with the scan id before throwing; unlike the GitLab extraction path,
        // the exception message carries only the result, not a response message.
        if (response.Result != DiscoverArchiveCommandResponse.ResultType.Success)
        {
            _logger.LogError("Archive discovery failed for ScanId: {ScanId}. Result: {Result}", discoveryData.ScanMessage.Id, response.Result);
            throw new DiscoveryException($"Archive discovery failed with result: {response.Result}");
        }

        // Success with the unpacked files as discovered objects, unlike the single-object GitLab
        // archive path.
        return new DiscoveryRequestFinishedInformation(DiscoveryRequestFinishedState.Success)
        {
            DiscoveredObjects = response.DiscoveredFiles
        };
    }
}
