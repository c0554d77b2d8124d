/*
 * Registers the GitHub pagination and query helpers, client factory, discovery handler factory and
 * discovery helper as transients, so each resolution creates a new instance. It adds a
 * test-connection strategy keyed by ProtocolType.GitHub and passes the references, storage-content
 * and workspace strategies to AddDiscoveryServices under the same protocol.
 */
using Microsoft.Extensions.DependencyInjection;
using Mddso.Common.Extensions;
using Mddso.Common.Models;
using Mddso.Common.Services.Interfaces.ServiceSpecific.Strategies;
using Jalridex.Mddso.SourceCode.Factories.GitHub;
using Jalridex.Mddso.SourceCode.Handlers.GitHub;
using Jalridex.Mddso.SourceCode.Helpers.GitHub;

namespace Jalridex.Mddso.SourceCode.ServiceRegistration.GitHub;

public static class GitHubServiceRegistration
{
    public static IServiceCollection AddGitHubServices(this IServiceCollection services)
    {
        services
            .AddTransient<IGitHubPaginationHelper, GitHubPaginationHelper>()
            .AddTransient<IGitHubQueryHelper, GitHubQueryHelper>()
            .AddTransient<IGitHubClientFactory, GitHubClientFactory>()
            .AddTransient<IGithubDiscoveryHandlerFactory, GitHubDiscoveryHandlerFactory>()
            .AddTransient<IGitHubDiscoveryHelper, GitHubDiscoveryHelper>()
            .AddKeyedTransient<ITestConnectionStrategy, GitHubTestConnectionStrategy>(ProtocolType.GitHub)
            .AddDiscoveryServices<GitHubEnumerateReferencesStrategy, GitHubEnumerateStorageContentStrategy,
                GitHubEnumerateWorkspaceStrategy>(ProtocolType.GitHub);

        return services;
    }
}
