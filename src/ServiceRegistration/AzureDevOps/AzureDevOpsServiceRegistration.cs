/*
 * Registers the Azure DevOps services in the container: a pagination helper and a client factory
 * as transients, and the three discovery strategies (references, storage content, workspace) under
 * the AzureDevOps protocol. It also adds a test-connection strategy keyed by the same protocol, so
 * a caller can resolve the connection test for a given ProtocolType.
 */
using Microsoft.Extensions.DependencyInjection;
using Mddso.Common.Extensions;
using Mddso.Common.Models;
using Mddso.Common.Services.Interfaces.ServiceSpecific.Strategies;
using Jalridex.Mddso.SourceCode.Factories.AzureDevOps;
using Jalridex.Mddso.SourceCode.Handlers.AzureDevOps;
using Jalridex.Mddso.SourceCode.Helpers.AzureDevOps;

namespace Jalridex.Mddso.SourceCode.ServiceRegistration.AzureDevOps;

public static class AzureDevOpsServiceRegistration
{
    public static IServiceCollection AddAzureDevOpsServices(this IServiceCollection services)
    {
        services
            .AddTransient<IAzureDevOpsPaginationHelper, AzureDevOpsPaginationHelper>()
            .AddTransient<IAzureDevOpsClientFactory, AzureDevOpsClientFactory>()
            .AddDiscoveryServices<AzureDevOpsEnumerateReferencesStrategy,
                AzureDevOpsEnumerateStorageContentStrategy,
                AzureDevOpsEnumerateWorkspaceStrategy>(ProtocolType.AzureDevOps)
            .AddKeyedTransient<ITestConnectionStrategy, AzureDevOpsTestConnectionStrategy>(ProtocolType.AzureDevOps);

        return services;
    }
}
