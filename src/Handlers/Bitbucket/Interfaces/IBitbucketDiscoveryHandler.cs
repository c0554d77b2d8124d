/*
 * Runs discovery over one Bitbucket directory with a supplied client, discovery information and
 * scan message id, returning the information that marks the request as finished.
 */
using Mddso.Common.Events.Discovery;
using Jalridex.Mddso.SourceCode.Clients.Bitbucket;
using Jalridex.Mddso.SourceCode.Models.Bitbucket;

namespace Jalridex.Mddso.SourceCode.Handlers.Bitbucket.Interfaces;

public interface IBitbucketDiscoveryHandler
{
    Task<DiscoveryRequestFinishedInformation> Handle(IBitbucketClient bitbucketClient, BitbucketDirectoryDetails bitbucketDirectoryDetails, DiscoveryInformation discoveryInformation, string scanMessageId, CancellationToken cancellationToken = default);
}
