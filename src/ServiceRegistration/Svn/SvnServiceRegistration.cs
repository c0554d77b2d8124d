/*
 * Registers the SVN handler, client, client factory and pagination helper in the DI container,
 * keys an SVN connection-test strategy to ProtocolType.Svn, and binds the three SVN enumeration
 * strategies (references, storage content, workspace) to ProtocolType.Svn in the shared discovery
 * services.
 */
using Microsoft.Extensions.DependencyInjection;
using Mddso.Common.Models;
using Mddso.Common.Extensions;
using Mddso.Common.Services.Interfaces.ServiceSpecific.Strategies;
using Jalridex.Mddso.SourceCode.Clients.Svn;
using Jalridex.Mddso.SourceCode.Factories.Svn;
using Jalridex.Mddso.SourceCode.Handlers.Svn;
using Jalridex.Mddso.SourceCode.Handlers.Svn.Interfaces;
using Jalridex.Mddso.SourceCode.Helpers.Svn;

namespace Jalridex.Mddso.SourceCode.ServiceRegistration.Svn;

public static class SvnServiceRegistration
{
    /// <summary>
    /// Register services into the DI
    /// </summary>
    public static IServiceCollection AddSvnServices(this IServiceCollection services)
    {
        //Register into the DI by using the Mddso.Common-s excution.
        services
            .AddTransient<ISvnHandler, SvnHandler>()
            .AddTransient<ISvnClient, SvnClient>()
            .AddSingleton<ISvnClientFactory, SvnClientFactory>()
            .AddTransient<ISvnPaginationHelper, SvnPaginationHelper>()
            .AddKeyedTransient<ITestConnectionStrategy, SvnTestConnectionStrategy>(ProtocolType.Svn)
            .AddDiscoveryServices<
                SvnEnumerateReferencesStrategy,
                SvnEnumerateStorageContentStrategy,
                SvnEnumerateWorkspaceStrategy>(ProtocolType.Svn);

        return services;
    }
}
