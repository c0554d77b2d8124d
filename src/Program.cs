/*
 * Builds and runs a generic host. A console Serilog logger is set up first, then AddService fills
 * the container, and the host runs until it stops. AddService registers logging, two named HTTP
 * clients, and MediatR handlers. It also registers the helpers, factories and strategies as
 * transients, along with each vendor's service set, a hosted service and the platform hookup.
 * AddPlatform receives two callbacks: StorageTypeFactory.GetStorageType, and a lambda that
 * resolves IStorageResourcesHandler from the provider it is handed and asks it for the storage
 * resources of the given credentials and protocol.
 */
using Jalridex.Mddso.SourceCode.Extensions;
using Jalridex.Mddso.SourceCode.Factories;
using Jalridex.Mddso.SourceCode.Handlers.Remediations.SoftDelete;
using Jalridex.Mddso.SourceCode.Handlers;
using Jalridex.Mddso.SourceCode.Helpers;
using Jalridex.Mddso.SourceCode.Integrations;
using Jalridex.Mddso.SourceCode.ServiceRegistration.AzureDevOps;
using Jalridex.Mddso.SourceCode.ServiceRegistration.Bitbucket;
using Jalridex.Mddso.SourceCode.ServiceRegistration.Git;
using Jalridex.Mddso.SourceCode.ServiceRegistration.GitHub;
using Jalridex.Mddso.SourceCode.ServiceRegistration.GitLab;
using Jalridex.Mddso.SourceCode.ServiceRegistration.Gitea;
using Jalridex.Mddso.SourceCode.ServiceRegistration.Svn;
using Jalridex.Mddso.SourceCode.Services.Classes;
using Jalridex.Mddso.SourceCode.Services.Interfaces;
using Jalridex.Mddso.SourceCode.Services.Strategies;
using Jalridex.Mddso.SourceCode.Services;
using Mddso.Common.Events.Interfaces;
using Mddso.Common.Helpers;
using Mddso.Common.Services.Interfaces.ServiceSpecific.Strategies;
using Mddso.Common.Services.Interfaces.ServiceSpecific;
using Mddso.Common.Services.Interfaces;
using Mddso.Platform;
using Serilog;

// This is set before anything else, so startup messages are already logged. The AddSerilog call
// below, given no logger of its own, sends host logging through this static logger.
Log.Logger = new LoggerConfiguration().WriteTo.Console().CreateLogger();

var builder = Host.CreateApplicationBuilder(args);
// Registrations have to be made before Build, because the built provider no longer sees changes to
// the collection.
Program.AddService(builder.Services);
// Run blocks until the host shuts down, for example on Ctrl+C or SIGTERM, and the hosted services
// registered below are started inside it.
builder.Build().Run();

/// <summary>
/// The service's start; its registrations are shared with the tests.
/// </summary>
public partial class Program
{
    /// <summary>
    /// Returns the same collection it was given, so a caller can keep chaining registrations.
    /// </summary>
    public static IServiceCollection AddService(IServiceCollection services)
    {
        services.AddSerilog();
        // Consumers get this named client through IHttpClientFactory.CreateClient with the same
        // name; it keeps the default handler.
        services.AddHttpClient("SecureClient");
        services.AddHttpClient("InsecureClient").ConfigurePrimaryHttpMessageHandler(() => new HttpClientHandler
        {
            ServerCertificateCustomValidationCallback = HttpClientHandler.DangerousAcceptAnyServerCertificateValidator
        });
        // Handlers are scanned in two assemblies: this one and the one that declares
        // IDiscoveryHelper. Request handlers defined in either are found this way.
        services.AddMediatR(configuration => configuration.RegisterServicesFromAssemblies(typeof(Program).Assembly, typeof(IDiscoveryHelper).Assembly));

        // Every service here is transient, so each resolution builds a new instance and none of
        // them shares state through itself. If a service type is added twice, a single GetService
        // call returns the last registration, so order matters only in that case.
        services
            .AddTransient<ICredentialsDeserializer, CredentialsDeserializer>()
            .AddTransient<IDiscoveryHelper, DiscoveryHelper>()
            .AddTransient<IProtocolValidator, ProtocolValidator>()
            .AddTransient<IVendorValidator, VendorValidator>()
            .AddTransient<IRetrieverHandlerHelper, RetrieverHandlerHelper>()
            .AddTransient<IServiceCapabilityResolver, ServiceCapabilityResolver>()
            .AddTransient<IStorageResourcesHandler, StorageResourcesHandler>()
            .AddSvnServices()
            .AddAzureDevOpsServices()
            .AddGiteaServices()
            .AddGitHubServices()
            .AddGitLabServices()
            .AddBitbucketServices()
            .AddGitServices()
            .AddDiscoveryServices()
            .AddTransient<IDiscoveryFactory, DiscoveryFactory>()
            .AddTransient<IStorageSpecificDiscoveryDataFactory, StorageSpecificDiscoveryDataFactory>()
            .AddTransient<IServiceEqualityComparer, ServiceEqualityComparer>()
            .AddTransient<IIntegrationClientFactory, IntegrationClientFactory>()
            .AddTransient<IRepositoryNameHelper, RepositoryNameHelper>()
            .AddTransient<IBundleImportStrategy, SourceCodeBundleImportStrategy>()
            .AddTransient<IFileTransferStrategy, SourceCodeFileTransferStrategy>()
            .AddTransient<ISoftDeleteFileHandler, SoftDeleteFileHandler>()
            .AddTransient<ISoftDeleteOperator, SoftDeleteOperator>()
            .AddTransient<ISoftDeleteFilesPipelineHandler, SoftDeleteFilesPipelineHandler>()
            .AddTransient<IRemediationService, RemediationService>()
            .AddTransient<IWebhookService, WebhookService>()
            .AddTransient<IRetrieverService, RetrieverService>()
            .AddHostedService<SourceCodeServiceHostedService>()
            .AddPlatform(StorageTypeFactory.GetStorageType, (provider, credentials, protocol, cancellationToken) => provider
                .GetRequiredService<IStorageResourcesHandler>().GetStorageResources(credentials, typeof(CredentialsMessage), protocol, cancellationToken));
        return services;
    }
}
