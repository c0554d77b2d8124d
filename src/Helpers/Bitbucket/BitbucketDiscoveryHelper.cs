/*
 * Walks one level of a Bitbucket directory listing. Each file is published as an object-discovery
 * event with metadata and download details. Each subdirectory is returned as a copy of the current
 * directory details with its path replaced, ready for a further pass. Events go out one at a time
 * in listing order, and each publish is awaited before the next item.
 */
using Microsoft.Extensions.Logging;
using Mddso.Common.Events.Discovery;
using Mddso.Common.Models;
using Mddso.Common.Services.Interfaces;
using jalridex.mdcs.common;
using jalridex.mdss.eventbus.common;
using Jalridex.Mddso.SourceCode.Clients.Bitbucket;
using Jalridex.Mddso.SourceCode.Models.Bitbucket;

namespace Jalridex.Mddso.SourceCode.Helpers.Bitbucket;

public sealed class BitbucketDiscoveryHelper : IBitbucketDiscoveryHelper
{
    private readonly ILogger<BitbucketDiscoveryHelper> _logger;
    private readonly IStorageEventBusService _eventBusService;
    private readonly IEventBusTenantProvider _tenantProvider;

    public BitbucketDiscoveryHelper(ILogger<BitbucketDiscoveryHelper> logger, IStorageEventBusService eventBusService, IEventBusTenantProvider tenantProvider)
    {
        _logger = logger;
        _eventBusService = eventBusService;
        _tenantProvider = tenantProvider;
    }

    public async Task<IEnumerable<BitbucketDirectoryDetails>> ContentsDiscovery(IBitbucketClient bitbucketClient, BitbucketDirectoryDetails directoryDetails, IEnumerable<BitbucketClientRepositoryContent> repositoryContents, string scanMessageId, CancellationToken cancellationToken = default)
    {
        // Cancellation is checked only here. Inside the loop, only the publish calls receive the
        // token.
        cancellationToken.ThrowIfCancellationRequested();
        var discoveredSubDirectories = new List<BitbucketDirectoryDetails>();

        foreach (var repositoryContent in repositoryContents)
        {
            // A null path throws before the type is examined, so it stops the walk even for
            // sub-repositories. Events already published for earlier items stay published.
            var path = repositoryContent.Path ?? throw new ArgumentException("Unexpected empty path");
            switch (repositoryContent.ObjType)
            {
                case BitbucketObjectTypes.Directory:
                    // The copy keeps the parent's repository ID, branch and link, and changes only
                    // the path.
                    var nextDirectoryDetails = directoryDetails with { Path = path };
                    discoveredSubDirectories.Add(nextDirectoryDetails);
                    break;

                case BitbucketObjectTypes.File:
                    // The content Hash serves as both the object hash and the commit hash, and
                    // CreatedAt fills both timestamps.
                    var objectInformation = new ObjectInformation
                    {
                        ScanId = scanMessageId,
                        Name = repositoryContent.Name,
                        Path = path,
                        Hash = repositoryContent.Hash,
                        Size = repositoryContent.Size,
                        ObjectStorageMetadata = JsonParser<BitbucketSdkObjectStorageMetadata>.Serialize(new BitbucketSdkObjectStorageMetadata
                        {
                            Path = path,
                            RepositoryId = directoryDetails.RepositoryId,
                            CommitHash = repositoryContent.Hash,
                            LinkSelf = repositoryContent.ContentLink
                        }) ?? string.Empty,
                        Created = repositoryContent.CreatedAt,
                        LastModified = repositoryContent.CreatedAt
                    };

                    // Throws UriFormatException if ContentLink is not an absolute URI, before
                    // anything is published for this file.
                    var downloadUri = new Uri(repositoryContent.ContentLink);
                    // The Authorization value uses the same scheme, space and credential form as
                    // GenerateAuthorizationInformation. The content size is given as the expected
                    // length.
                    var downloadObjectData = new RestNoSizeDownloadObjectInformation
                    {
                        Headers = new Dictionary<string, string>
                        {
                            { "User-agent", "MDSecureSupplyChain" },
                            { "Authorization", bitbucketClient.GetScheme() + " " + bitbucketClient.GetCredential() }

                        },
                        Length = repositoryContent.Size,
                        FileName = repositoryContent.Name,
                        Protocol = DownloadProtocol.REST,
                        DownloadEndpoint = downloadUri
                    };
                    
                    _logger.LogInformation("PublishObjectDiscoveryFinishedEvent for: {_downloadUri} size: {_size}", downloadUri, repositoryContent.Size);

                    await _eventBusService.PublishObjectDiscoveryFinishedEvent(new ObjectDiscoveryFinishedEvent
                    {
                        TenantId = _tenantProvider.TenantId,
                        ScanId = scanMessageId,
                        ObjectInformation = objectInformation,
                        DownloadObjectInformation = downloadObjectData,
                        ObjectDiscoveryType = ObjectDiscoveryType.FILE
                    }, cancellationToken);
                    break;

                // Sub-repositories are neither published nor returned for descent.
                case BitbucketObjectTypes.SubRepository:
                    break;

                default:
                    // Any other type stops the walk, and the subdirectories collected so far are
                    // not returned.
                    throw new ArgumentOutOfRangeException($"Unknown type: {repositoryContent.ObjType}");
            }
        }

        return discoveredSubDirectories;
    }
}
