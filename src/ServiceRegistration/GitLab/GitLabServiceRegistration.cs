using Microsoft.Extensions.DependencyInjection;
using Mddso.Common.Models;
using Mddso.Common.Extensions;
using Mddso.Common.Services.Interfaces.ServiceSpecific.Strategies;
using Jalridex.Mddso.SourceCode.Factories.GitLab;
using Jalridex.Mddso.SourceCode.Handlers.GitLab;
using Jalridex.Mddso.SourceCode.Helpers.GitLab;

namespace Jalridex.Mddso.SourceCode.ServiceRegistration.GitLab;

/// <summary>
/// Registers the GitLab client factory and pagination helper as transient. It then binds the three
/// GitLab enumeration strategies to ProtocolType.GitLab in the shared discovery services.
/// </summary>
public static class GitLabServiceRegistration
{
    /// <summary>
    /// Register services into the DI
    /// </summary>
    public static IServiceCollection AddGitLabServices(this IServiceCollection services)
    {
        //Register into the DI by using the Mddso.Common-s excution.
        services
            .AddTransient<IGitLabClientFactory, GitLabClientFactory>()
            .AddTransient<IGitLabPaginationHelper, GitLabPaginationHelper>()
            .AddKeyedTransient<ITestConnectionStrategy, GitLabTestConnectionStrategy>(ProtocolType.GitLab)
            .AddDiscoveryServices<
                GitLabEnumerateReferencesStrategy,
                GitLabEnumerateStorageContentStrategy,
                GitLabEnumerateWorkspaceStrategy>(ProtocolType.GitLab);

        return services;
    }
}
