using Mddso.Common.Events.Discovery;
using Jalridex.Mddso.SourceCode.Clients.Bitbucket;
using Jalridex.Mddso.SourceCode.Handlers.Bitbucket.Interfaces;
using Jalridex.Mddso.SourceCode.Helpers.Bitbucket;
using Jalridex.Mddso.SourceCode.Models.Bitbucket;

namespace Jalridex.Mddso.SourceCode.Handlers.Bitbucket.RegularDiscovery;

/// <summary>
/// Discovers the files of one directory of a repository branch and of the directories below it.
/// </summary>
public class BitbucketDirectoryDiscoveryHandler : IBitbucketDiscoveryHandler
{
    private readonly IBitbucketDiscoveryHelper _bitbucketDiscoveryHelper;

    public BitbucketDirectoryDiscoveryHandler(IBitbucketDiscoveryHelper bitbucketDiscoveryHelper)
    {
        _bitbucketDiscoveryHelper = bitbucketDiscoveryHelper;
    }

    /// <summary>
    /// Errors are not caught here, so the discovery that called this reports them.
    /// </summary>
    public async Task<DiscoveryRequestFinishedInformation> Handle(IBitbucketClient bitbucketClient, BitbucketDirectoryDetails bitbucketDirectoryDetails,
        DiscoveryInformation discoveryInformation, string scanMessageId, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        if (string.IsNullOrWhiteSpace(bitbucketDirectoryDetails.Branch))
        {
            return new DiscoveryRequestFinishedInformation(DiscoveryRequestFinishedState.Failed);
        }

        await BitbucketStorageDiscoveryHandler.DiscoverDirectoryTree(_bitbucketDiscoveryHelper, bitbucketClient, bitbucketDirectoryDetails, scanMessageId, cancellationToken);
        return new DiscoveryRequestFinishedInformation(DiscoveryRequestFinishedState.Success);
    }
}
