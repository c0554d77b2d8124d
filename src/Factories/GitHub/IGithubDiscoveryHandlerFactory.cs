/*
 * Selects the GitHub discovery handler to use for a given discovery mode.
 */
using Mddso.Common.Events.Discovery;
using Jalridex.Mddso.SourceCode.Handlers.GitHub.Interfaces;

namespace Jalridex.Mddso.SourceCode.Factories.GitHub;

public interface IGithubDiscoveryHandlerFactory
{
    IGitHubDiscoveryHandler CreateDiscoveryHandler(DiscoveryMode discoveryMode);
}
