/*
 * Discovers the files inside a GitLab repository by having a mediator command download and unpack
 * its zip archive. StartDiscovery resolves the repository data through GitLabDiscoveryHelper, then
 * builds the archive link, authorization value and filename, all for zip. It sends them in a
 * DiscoverArchiveCommandRequest together with the scan id and the original discovery data. A null
 * or unsuccessful response becomes a DiscoveryException, and a successful one is returned with its
 * discovered files.
 */
using Mddso.Common.Data.Projections;
using Mddso.Common.Events.Discovery;
using Mddso.Common.Events.Interfaces;
using Mddso.Common.Mediator.DiscoverArchive;
using Mddso.Common.Models;
using Mddso.Common.Services.Interfaces;
using Microsoft.Extensions.Logging;
using Jalridex.Mddso.SourceCode.Exceptions;
using Jalridex.Mddso.SourceCode.Helpers;
using Jalridex.Mddso.SourceCode.Helpers.GitLab;
using Jalridex.Mddso.SourceCode.Models;
using MediatR;

namespace Jalridex.Mddso.SourceCode.Services.Discovery;

public class GitLabRepositoryArchiveExtractionDiscovery : IDiscovery
{
    private readonly IMediator _mediator;
    private readonly ILogger<GitLabRepositoryArchiveExtractionDiscovery> _logger;

    public GitLabRepositoryArchiveExtractionDiscovery(IMediator mediator, ILogger<GitLabRepositoryArchiveExtractionDiscovery> logger)
    {
        _mediator = mediator;
        _logger = logger;
    }
    
    public async Task<DiscoveryRequestFinishedInformation> StartDiscovery(DiscoveryData discoveryData, ScanCompositeProjectionSql scanComposite, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var gitlabDiscoveryData = GitLabDiscoveryHelper.GetDiscoveryData(discoveryData, scanComposite);
        
        // API Docs: https://docs.gitlab.com/ee/api/repositories.html#get-file-archive
        var repositoryDownloadLink = GitLabClientHelper.GetRepositoryArchiveLink(gitlabDiscoveryData.RepositoryId, gitlabDiscoveryData.Reference, gitlabDiscoveryData.StorageMessage.Credentials.Domain, ArchiveType.Zip);
        var authorizationInformation = GitLabClientHelper.GetAuthorizationHeader(gitlabDiscoveryData.StorageMessage.Credentials);
        
        _logger.LogInformation("Using GitLab Repository Download link: {RepositoryDownloadLink} with bearer authorization.", repositoryDownloadLink);
        var filename = GitLabDiscoveryHelper.GenerateFilename(gitlabDiscoveryData, ArchiveType.Zip);

        // The cancellation token goes to Send so that a cancelled scan can stop the download and
        // extraction.
        var response = await _mediator.Send(new DiscoverArchiveCommandRequest { ArchiveType = ArchiveType.Zip, ScanId = discoveryData.ScanMessage.Id, DownloadInformation = DownloadHelper.GenerateZipDownloadInformation(repositoryDownloadLink, filename, authorizationInformation), DiscoveryData = discoveryData }, cancellationToken);

        if (response is null)
        {
            throw new DiscoveryException("DiscoverArchiveResponse is null!");
        }

        // Any result other than Success throws, and the message includes both the result and the
        // response's own message.
        if (response.Result != jalridex.mdcs.common.HandlerResponse.ResultType.Success)
        {
            throw new DiscoveryException($"DiscoverArchiveCommandRequest {response.Result} : {response.ResponseMessage}");
        }

        // DiscoveredObjects carries the files found inside the unpacked archive.
        return new DiscoveryRequestFinishedInformation(DiscoveryRequestFinishedState.Success)
        {
            DiscoveredObjects = response.DiscoveredFiles
        };
    }
}
