/*
 * Registers the Gitea client factory and pagination helper as transients and the three Gitea
 * discovery strategies through AddDiscoveryServices under ProtocolType.Gitea. It also adds a
 * test-connection strategy keyed by the same protocol, so it can be looked up per protocol.
 */
using Microsoft.Extensions.DependencyInjection;
using Mddso.Common.Extensions;
using Mddso.Common.Models;
using Mddso.Common.Services.Interfaces.ServiceSpecific.Strategies;
using Jalridex.Mddso.SourceCode.Factories.Gitea;
using Jalridex.Mddso.SourceCode.Handlers.Gitea;
using Jalridex.Mddso.SourceCode.Helpers.Gitea;

namespace Jalridex.Mddso.SourceCode.ServiceRegistration.Gitea;

public static class GiteaServiceRegistration
{
    public static IServiceCollection AddGiteaServices(this IServiceCollection services)
    {
        services
            .AddTransient<IGiteaClientFactory, GiteaClientFactory>()
            .AddTransient<IGiteaPaginationHelper, GiteaPaginationHelper>()
            .AddDiscoveryServices<GiteaEnumerateReferencesStrategy, GiteaEnumerateStorageContentStrategy,
                GiteaEnumerateWorkspaceStrategy>(ProtocolType.Gitea)
            .AddKeyedTransient<ITestConnectionStrategy, GiteaTestConnectionStrategy>(ProtocolType.Gitea);

        return services;
    }
}
