/*
 * Registers the git process runner and the git command-line client as transients, returning the
 * collection for chaining.
 */
using Microsoft.Extensions.DependencyInjection;
using Jalridex.Mddso.SourceCode.Clients.Git;

namespace Jalridex.Mddso.SourceCode.ServiceRegistration.Git;

public static class GitServiceRegistration
{
    public static IServiceCollection AddGitServices(this IServiceCollection services)
    {
        services
            .AddTransient<IGitProcessRunner, GitProcessRunner>()
            .AddTransient<IGitCliClient, GitCliClient>();

        return services;
    }
}
