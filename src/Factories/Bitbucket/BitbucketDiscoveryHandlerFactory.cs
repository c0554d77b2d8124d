using Microsoft.Extensions.Logging;
using Mddso.Common.Events.Discovery;
using Jalridex.Mddso.SourceCode.Handlers.Bitbucket.Interfaces;
using Jalridex.Mddso.SourceCode.Handlers.Bitbucket.RegularDiscovery;
using Jalridex.Mddso.SourceCode.Helpers.Bitbucket;

namespace Jalridex.Mddso.SourceCode.Factories.Bitbucket;

public sealed class BitbucketDiscoveryHandlerFactory(
    IBitbucketDiscoveryHelper bitbucketDiscoveryHelper,
    ILogger<BitbucketStorageDiscoveryHandler> logger)
    : IBitbucketDiscoveryHandlerFactory
{
    public IBitbucketDiscoveryHandler CreateDiscoveryHandler(DiscoveryMode discoveryMode)
    {
        // REGULAR and DIRECTORY share the helper, while OBJECT needs no dependencies. Other modes
        // throw ArgumentOutOfRangeException. Each call returns a new handler.
        return discoveryMode switch
               {
                   DiscoveryMode.REGULAR =>
                       new BitbucketStorageDiscoveryHandler(bitbucketDiscoveryHelper, logger),
                   DiscoveryMode.DIRECTORY => new BitbucketDirectoryDiscoveryHandler(bitbucketDiscoveryHelper),
                   DiscoveryMode.OBJECT    => new BitbucketObjectDiscoveryHandler(),
                   _                       => throw new ArgumentOutOfRangeException(nameof(discoveryMode), discoveryMode, null)
               };
    }
}
