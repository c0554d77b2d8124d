/*
 * Registers the concrete discovery service classes with the dependency injection container as
 * transient services, so every resolution gets a new instance. TryAddTransient skips any type that
 * is already registered, so an earlier registration of the same class wins and calling the method
 * twice adds no duplicates. Only concrete classes are registered, with no interface mappings, so
 * consumers must request them by class.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Jalridex.Mddso.SourceCode.Handlers.AzureDevOps.Interfaces;
using Jalridex.Mddso.SourceCode.Handlers.Bitbucket.Interfaces;
using Jalridex.Mddso.SourceCode.Handlers.GitHub.Interfaces;
using Jalridex.Mddso.SourceCode.Handlers.GitLab;
using Jalridex.Mddso.SourceCode.Handlers.GitLab.Interfaces;
using Jalridex.Mddso.SourceCode.Handlers.Svn.Interfaces;
using Jalridex.Mddso.SourceCode.Services.Discovery;
using Mddso.Common.Events.Discovery;
using Jalridex.Mddso.SourceCode.Factories.AzureDevOps;
using Jalridex.Mddso.SourceCode.Factories.Bitbucket;
using Jalridex.Mddso.SourceCode.Factories.Gitea;
using Jalridex.Mddso.SourceCode.Factories.GitHub;
using Jalridex.Mddso.SourceCode.Handlers.Bitbucket;
using Jalridex.Mddso.SourceCode.Handlers.Gitea;
using Jalridex.Mddso.SourceCode.Helpers.AzureDevOps;
using Jalridex.Mddso.SourceCode.Helpers.Bitbucket;
using Jalridex.Mddso.SourceCode.Helpers.Gitea;
using Jalridex.Mddso.SourceCode.Helpers.GitHub;
using Jalridex.Mddso.SourceCode.Handlers.Svn;
using Jalridex.Mddso.SourceCode.Services.Discovery.Bitbucket;

namespace Jalridex.Mddso.SourceCode.Extensions;

internal static class ServiceExtensions
{
    /// <summary>
    /// Extension method to add discovery services.
    /// </summary>
    /// <param name="services">The <see cref="IServiceCollection"/> instance.</param>
    /// <returns>The <see cref="IServiceCollection"/> instance.</returns>
    public static IServiceCollection AddDiscoveryServices(this IServiceCollection services)
    {
        // Each call registers a distinct class, so the order of these lines does not affect the
        // result.
        services.TryAddTransient<SvnRegularDiscovery>();
        services.TryAddTransient<GitHubRegularDiscovery>();
        services.TryAddTransient<GitLabRepositoryArchiveDiscovery>();
        services.TryAddTransient<GitLabRepositoryArchiveExtractionDiscovery>();
        services.TryAddTransient<BitbucketArchiveExtractionDiscovery>();
        services.TryAddTransient<BitbucketRepositoryArchiveDiscovery>();
        services.TryAddTransient<BitbucketRegularDiscovery>();
        services.TryAddTransient<AzureDevOpsArchiveExtractionDiscovery>();
        services.TryAddTransient<GiteaArchiveExtractionDiscovery>();


        // Returning the same collection lets this call be chained with other registrations.
        return services;
    }
}
