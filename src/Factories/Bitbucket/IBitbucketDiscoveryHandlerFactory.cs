/*
 * Returns the Bitbucket discovery handler that matches a given discovery mode.
 */
using Mddso.Common.Events.Discovery;
using Jalridex.Mddso.SourceCode.Handlers.Bitbucket.Interfaces;

namespace Jalridex.Mddso.SourceCode.Factories.Bitbucket;

public interface IBitbucketDiscoveryHandlerFactory
{
    IBitbucketDiscoveryHandler CreateDiscoveryHandler(DiscoveryMode discoveryMode);
}
