/*
 * Registers the Bitbucket client factory, discovery handler factory and discovery helper as
 * transients. It then passes the three Bitbucket strategy types to AddDiscoveryServices under the
 * Bitbucket protocol and returns the same collection so calls can be chained.
 */
using Microsoft.Extensions.DependencyInjection;
using Mddso.Common.Extensions;
using Mddso.Common.Models;
using Jalridex.Mddso.SourceCode.Factories.Bitbucket;
using Jalridex.Mddso.SourceCode.Handlers.Bitbucket;
using Jalridex.Mddso.SourceCode.Helpers.Bitbucket;

namespace Jalridex.Mddso.SourceCode.ServiceRegistration.Bitbucket;

public static class BitbucketServiceRegistration
{
    public static IServiceCollection AddBitbucketServices(this IServiceCollection services)
    {
        services
            .AddTransient<IBitbucketClientFactory, BitbucketClientFactory>()
            .AddTransient<IBitbucketDiscoveryHandlerFactory, BitbucketDiscoveryHandlerFactory>()
            .AddTransient<IBitbucketDiscoveryHelper, BitbucketDiscoveryHelper>()
            .AddDiscoveryServices<BitbucketEnumerateReferencesStrategy, BitbucketEnumerateStorageContentStrategy,
                BitbucketEnumerateWorkspaceStrategy>(ProtocolType.Bitbucket);

        return services;
    }
}
