/*
 * Announces a GitLab repository as one downloadable tar.gz object instead of listing its files.
 * StartDiscovery gets the repository id, reference, credentials and directory details from
 * GitLabDiscoveryHelper, then builds the archive link and the authorization value.
 * PublishDiscoveryEvent combines two pieces under the current tenant and scan id: an
 * ObjectInformation that describes the archive as a single file, and HTTP download information
 * that carries the request headers. It publishes them as one ObjectDiscoveryFinishedEvent. The
 * archive is not fetched in this class. The result is therefore the Overriden state with no object
 * count.
 */
using Mddso.Common.Data.Projections;
using Mddso.Common.Events.Discovery;
using Mddso.Common.Events.Interfaces;
using Mddso.Common.Models;
using Mddso.Common.Services.Interfaces;
using Microsoft.Extensions.Logging;
using jalridex.mdcs.common;
using jalridex.mdss.eventbus.common;
using Jalridex.Mddso.SourceCode.Helpers;
using Jalridex.Mddso.SourceCode.Helpers.GitLab;
using Jalridex.Mddso.SourceCode.Models;
using Jalridex.Mddso.SourceCode.Models.GitLab;

namespace Jalridex.Mddso.SourceCode.Services.Discovery;

public class GitLabRepositoryArchiveDiscovery : IDiscovery
{
    private readonly ILogger<GitLabRepositoryArchiveDiscovery> _logger;
    /// <summary>
    /// Publishes the ObjectDiscoveryFinishedEvent that carries the archive description and how to
    /// download it.
    /// </summary>
    private readonly IStorageEventBusService _eventBusService;
    /// <summary>
    /// Supplies the TenantId stamped on every published event.
    /// </summary>
    private readonly IEventBusTenantProvider _tenantProvider;

    public GitLabRepositoryArchiveDiscovery(ILogger<GitLabRepositoryArchiveDiscovery> logger, IStorageEventBusService eventBusService, IEventBusTenantProvider tenantProvider)
    {
        _logger = logger;
        _eventBusService = eventBusService;
        _tenantProvider = tenantProvider;
    }
    
    public async Task<DiscoveryRequestFinishedInformation> StartDiscovery(DiscoveryData discoveryData, ScanCompositeProjectionSql scanComposite, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // The same resolved data feeds the link, the authorization value, the filename and the
        // directory details in the event.
        var gitlabDiscoveryData = GitLabDiscoveryHelper.GetDiscoveryData(discoveryData, scanComposite);
        
        // API Docs: https://docs.gitlab.com/ee/api/repositories.html#get-file-archive
        var repositoryDownloadLink = GitLabClientHelper.GetRepositoryArchiveLink(gitlabDiscoveryData.RepositoryId, gitlabDiscoveryData.Reference, gitlabDiscoveryData.StorageMessage.Credentials.Domain, ArchiveType.TarGz);
        // This value becomes the Authorization header of the download information; the log line
        // below writes only the link, not this value.
        var authorizationInformation = GitLabClientHelper.GetAuthorizationHeader(gitlabDiscoveryData.StorageMessage.Credentials);
        
        _logger.LogInformation("Using GitLab Repository Download link: {RepositoryDownloadLink} with bearer authorization.", repositoryDownloadLink);
        // Link and filename are both built for ArchiveType.TarGz; changing the archive type in one
        // place but not the other would describe a file that differs from what the link returns.
        await PublishDiscoveryEvent(discoveryData, gitlabDiscoveryData.GitLabDirectoryDetails, GitLabDiscoveryHelper.GenerateFilename(gitlabDiscoveryData, ArchiveType.TarGz), repositoryDownloadLink, authorizationInformation, cancellationToken);
        
        // Return Discovery finished without specifying the number of detected objects.
        // In this case the expected object will be passed trough.
        return new DiscoveryRequestFinishedInformation(DiscoveryRequestFinishedState.Overriden);
    }

    /// <summary>
    /// Both objects are built from the same filename and link, so the described file and its
    /// download target always match.
    /// </summary>
    private async Task PublishDiscoveryEvent(DiscoveryData discoveryData, GitLabDirectoryDetails gitLabDirectoryDetails, string filename, string downloadLink, string authorizationInformation, CancellationToken cancellationToken)
    {
        var objectInformation = CreateObjectInformation(discoveryData, filename, downloadLink, gitLabDirectoryDetails);
        var httpDownloadObjectInformation = CreateDownloadObjectInformation(downloadLink, filename, authorizationInformation);
        
        // ObjectDiscoveryType.FILE marks the whole archive as one file object for this scan.
        await _eventBusService.PublishObjectDiscoveryFinishedEvent(new ObjectDiscoveryFinishedEvent()
        {
            TenantId = _tenantProvider.TenantId,
            ScanId = discoveryData.ScanMessage.Id,
            ObjectInformation = objectInformation,
            DownloadObjectInformation = httpDownloadObjectInformation,
            ObjectDiscoveryType = ObjectDiscoveryType.FILE
        }, cancellationToken);
    }
    
    /// <summary>
    /// Because the archive content is not read here, Hash stays empty and Size stays 0; Path is the
    /// root "/".
    /// </summary>
    private static ObjectInformation CreateObjectInformation(DiscoveryData discoveryData, string filename, string downloadLink, GitLabDirectoryDetails gitLabDirectoryDetails)
    {
        var objectInformation = new ObjectInformation
        {
            ScanId = discoveryData.ScanMessage.Id,
            Name = filename,
            Path = "/",
            Hash = "",
            Size = 0L,
        };
        
        // The storage metadata keeps the repository id and the download link as LinkSelf, with an
        // empty commit hash; a null result from Serialize falls back to an empty string.
        objectInformation.ObjectStorageMetadata = JsonParser<GitLabSdkObjectStorageMetadata>.Serialize(new GitLabSdkObjectStorageMetadata
        {
            Path = "/",
            RepositoryId = gitLabDirectoryDetails.RepositoryId,
            CommitHash = "" ,
            LinkSelf = downloadLink
        }) ?? string.Empty;
        
        // Two separate UtcNow reads, so Created and LastModified can differ by a few ticks.
        objectInformation.Created = DateTime.UtcNow;
        objectInformation.LastModified = DateTime.UtcNow;
        
        return objectInformation;
    }
    
    /// <summary>
    /// Length is 0 because the size is not known in advance; new Uri throws UriFormatException if
    /// the link is not a valid absolute URI.
    /// </summary>
    private static RestNoSizeDownloadObjectInformation CreateDownloadObjectInformation(string downloadLink, string filename, string authorizationInformation) =>
        new()
        {
            Headers = new Dictionary<string, string>()
            {
                {"User-agent", "MDSecureSupplyChain"},
                {"Authorization", authorizationInformation},
                {"Accept-Encoding", "gzip,deflate,br"},
                {"Accept","*/*"}
            },
            Length = 0,
            FileName = filename,
            Protocol = DownloadProtocol.Http,
            DownloadEndpoint = new Uri(downloadLink)
        };
}
