/*
 * Creates GitHub discovery handlers for a requested mode, passing the constructor-injected helper
 * and logger to each new Storage handler.
 */
using Microsoft.Extensions.Logging;
using Jalridex.Mddso.SourceCode.Handlers.GitHub;
using Jalridex.Mddso.SourceCode.Handlers.GitHub.Interfaces;
using Mddso.Common.Events.Discovery;
using Jalridex.Mddso.SourceCode.Handlers.GitHub.RegularDiscovery;
using Jalridex.Mddso.SourceCode.Helpers.GitHub;

namespace Jalridex.Mddso.SourceCode.Factories.GitHub;

public sealed class GitHubDiscoveryHandlerFactory(IGitHubDiscoveryHelper gitHubDiscoveryHelper, ILogger<GitHubStorageDiscoveryHandler> logger) : IGithubDiscoveryHandlerFactory
{
    /// <summary>
    /// Each call builds a fresh handler; the handlers share only the injected helper and logger
    /// instances.
    /// </summary>
    public IGitHubDiscoveryHandler CreateDiscoveryHandler(DiscoveryMode discoveryMode)
    {
        // Only Storage is supported. Every other DiscoveryMode throws ArgumentOutOfRangeException.
        return discoveryMode switch
               {
                   DiscoveryMode.Storage => new GitHubStorageDiscoveryHandler(gitHubDiscoveryHelper, logger),  
                   _ => throw new ArgumentOutOfRangeException(nameof(discoveryMode), discoveryMode, null)
               };
    }
}
