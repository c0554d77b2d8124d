using Mddso.Common.Events.Discovery;
using Jalridex.Mddso.SourceCode.Clients.Bitbucket;
using Jalridex.Mddso.SourceCode.Handlers.Bitbucket.Interfaces;
using Jalridex.Mddso.SourceCode.Models.Bitbucket;

namespace Jalridex.Mddso.SourceCode.Handlers.Bitbucket.RegularDiscovery;

/// <summary>
/// Bitbucket repositories are discovered by storage or directory; a discovery of a single object
/// is answered as failed.
/// </summary>
public class BitbucketObjectDiscoveryHandler : IBitbucketDiscoveryHandler
{
    public Task<DiscoveryRequestFinishedInformation> Handle(IBitbucketClient bitbucketClient, BitbucketDirectoryDetails bitbucketDirectoryDetails,
        DiscoveryInformation discoveryInformation, string scanMessageId, CancellationToken cancellationToken = default) =>
        Task.FromResult(new DiscoveryRequestFinishedInformation(DiscoveryRequestFinishedState.Failed));
}
