/*
 * Maps a discovery mode to a new Bitbucket discovery handler. The helper and logger injected into
 * this factory are handed to the handlers that need them.
 */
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
    /// <summary>
    /// Every Storage and Directory handler built here holds the same helper instance. Only the
    /// Storage handler receives the logger, whose category is that handler class.
    /// </summary>
    public IBitbucketDiscoveryHandler CreateDiscoveryHandler(DiscoveryMode discoveryMode)
    {
        // Storage and Directory share the helper, while Object needs no dependencies. Other modes
        // throw ArgumentOutOfRangeException. Each call returns a new handler.
        return discoveryMode switch
               {
                   DiscoveryMode.Storage =>
                       new BitbucketStorageDiscoveryHandler(bitbucketDiscoveryHelper, logger),
                   DiscoveryMode.Directory => new BitbucketDirectoryDiscoveryHandler(bitbucketDiscoveryHelper),
                   DiscoveryMode.Object    => new BitbucketObjectDiscoveryHandler(),
                   _                       => throw new ArgumentOutOfRangeException(nameof(discoveryMode), discoveryMode, null)
               };
    }
}
