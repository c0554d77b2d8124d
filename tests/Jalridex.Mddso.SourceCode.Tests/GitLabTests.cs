using System.IO.Compression;
using System.Net;
using System.Text;
using System.Text.Json;
using jalridex.mdss.eventbus.common;
using Jalridex.Mddso.SourceCode.Models;
using Jalridex.Mddso.SourceCode.Models.GitLab;
using Jalridex.Mddso.SourceCode.Services.Discovery;
using Mddso.Common.Data.Projections;
using Mddso.Common.Events;
using Mddso.Common.Events.Discovery;
using Mddso.Common.Helpers;
using Mddso.Common.Mediator.Integrations.Discovery.EnumerateReferences;
using Mddso.Common.Models;
using Mddso.Common.Models.Pagination;
using Mddso.Common.RpcResponses;
using Mddso.Common.Services.Interfaces;
using Mddso.Common.Services.Interfaces.ServiceSpecific.Strategies;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;

namespace Jalridex.Mddso.SourceCode.Tests;

public class GitLabTests
{
    private const string Token = "glpat-test";

    [Fact]
    public async Task References_are_searched_in_memory_without_paging_and_by_gitlab_with_paging()
    {
        var branches = new[] { "main", "develop", "release-1", "release-2", "hotfix-REL" };
        var pagedRequests = new List<string>();
        await using var host = new LoopbackHost(async context =>
        {
            var path = context.Request.Url!.AbsolutePath;
            if (context.Request.Headers["Authorization"] != "Bearer " + Token)
            {
                await Answer(context, 401, "{}");
            }
            else if (path == "/api/v4/projects/42")
            {
                await Answer(context, 200, """{"id":42,"name":"proj","default_branch":"develop"}""");
            }
            else if (path == "/api/v4/projects/42/repository/branches" && context.Request.QueryString["page"] is { } page)
            {
                // GitLab's own search and paging; no x-total header, as for large results.
                pagedRequests.Add(context.Request.Url.Query);
                var size = int.Parse(context.Request.QueryString["per_page"]!);
                var search = context.Request.QueryString["search"] ?? "";
                await Answer(context, 200, BranchesJson(branches
                    .Where(name => name.Contains(search, StringComparison.OrdinalIgnoreCase))
                    .Skip((int.Parse(page) - 1) * size).Take(size)));
            }
            else if (path == "/api/v4/projects/42/repository/branches")
            {
                await Answer(context, 200, BranchesJson(branches));
            }
            else
            {
                await Answer(context, 404, "{}");
            }
        });
        using var provider = Services().BuildServiceProvider();
        var strategy = provider.GetRequiredKeyedService<IEnumerateReferencesStrategy>(ProtocolType.GitLab);
        var credentials = Credentials(host.Url + "/");

        var all = await strategy.EnumerateReferences(ReferencesRequest("42", "REL", null), credentials, CancellationToken.None);
        var paged = await strategy.EnumerateReferences(ReferencesRequest("42", "REL", new Pagination(2, 1)), credentials, CancellationToken.None);

        Assert.Equal(RpcResponse.ResultType.Success, all.Result);
        Assert.Equal(["release-1", "release-2", "hotfix-REL"], all.References);
        Assert.Equal((3u, "develop"), (all.TotalReferences, all.DefaultReference));
        Assert.Equal(RpcResponse.ResultType.Success, paged.Result);
        Assert.Equal(["release-1", "release-2"], paged.References);
        Assert.Equal(3u, paged.TotalReferences);
        Assert.Equal("?page=1&per_page=2&search=REL", Assert.Single(pagedRequests));
    }

    [Fact]
    public async Task Test_connection_fails_for_a_host_that_does_not_answer()
    {
        using var provider = Services().BuildServiceProvider();
        var strategy = provider.GetRequiredKeyedService<ITestConnectionStrategy>(ProtocolType.GitLab);

        var response = await strategy.TestConnection(new TestConnectionCommandRequest
        {
            Service = "gitlab",
            Credentials = Credentials(LoopbackHost.DeadUrl() + "/")
        }, CancellationToken.None);

        Assert.Equal(RpcResponse.ResultType.Failure, response.Result);
    }

    [Fact]
    public async Task Archive_discovery_publishes_the_tar_gz_link_of_the_scanned_project_and_reference()
    {
        var bus = new RecordingEventBus();
        var discovery = new GitLabRepositoryArchiveDiscovery(NullLogger<GitLabRepositoryArchiveDiscovery>.Instance, bus, new Tenant());
        var scan = new ScanCompositeProjectionSql
        {
            Id = "scan-1",
            RepositoryId = MetadataHelper.GenerateRepositoryId("gitlab-connection", "7"),
            RepositoryReference = "feature/x"
        };

        var finished = await discovery.StartDiscovery(DiscoveryData(scan, "https://gitlab.example.com/",
            new DiscoveryInformation { DiscoveryMode = DiscoveryMode.Storage, StorageProtocolType = ProtocolType.GitLab }), scan);

        Assert.Equal(DiscoveryRequestFinishedState.Overriden, finished.State);
        var published = Assert.Single(bus.Published);
        Assert.Equal(("tenant-1", "scan-1"), (published.TenantId, published.ScanId));
        Assert.Equal("https://gitlab.example.com/api/v4/projects/7/repository/archive.tar.gz?sha=feature%2Fx",
            published.DownloadObjectInformation.DownloadEndpoint.AbsoluteUri);
        Assert.Equal("Bearer " + Token, published.DownloadObjectInformation.Headers["Authorization"]);
        Assert.Equal("7_feature/x.tar.gz", published.ObjectInformation.Name);
    }

    [Fact]
    public async Task Archive_extraction_in_directory_mode_discovers_the_files_of_the_zip_at_the_scan_reference()
    {
        var zip = new MemoryStream();
        using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, leaveOpen: true))
        await using (var writer = new StreamWriter(archive.CreateEntry("proj-main-abc/src/readme.md").Open()))
        {
            await writer.WriteAsync("hello");
        }

        await using var host = new LoopbackHost(context =>
            context.Request.RawUrl == "/api/v4/projects/grp%2Fproj/repository/archive.zip?sha=main"
            && context.Request.Headers["Authorization"] == "Bearer " + Token
                ? Answer(context, 200, zip.ToArray())
                : Answer(context, 404, "{}"u8.ToArray()));
        using var provider = Services().BuildServiceProvider();
        var discovery = provider.GetRequiredService<GitLabRepositoryArchiveExtractionDiscovery>();
        var scan = new ScanCompositeProjectionSql { Id = "scan-2", RepositoryReference = "main" };
        var details = JsonSerializer.Serialize(new
        {
            RepositoryId = MetadataHelper.GenerateRepositoryId("gitlab-connection", "grp/proj"),
            Branch = "ignored",
            Path = "/"
        });

        var finished = await discovery.StartDiscovery(DiscoveryData(scan, host.Url + "/", new DirectoryDiscoveryInformation
        {
            DiscoveryMode = DiscoveryMode.Directory,
            StorageProtocolType = ProtocolType.GitLab,
            DirectoryDetails = details
        }), scan);

        Assert.Equal(DiscoveryRequestFinishedState.Success, finished.State);
        var file = Assert.Single(finished.DiscoveredObjects);
        Assert.Equal(("readme.md", "proj-main-abc/src/readme.md", 5L),
            (file.ObjectInformation.Name, file.ObjectInformation.Path, file.ObjectInformation.Size));
    }

    private static IServiceCollection Services() => Program.AddService(new ServiceCollection());

    private static GitLabPersonalTokenCredentialsMessage Credentials(string domain, string token = Token) =>
        new(domain, new GitLabPersonalTokenSecret(token));

    private static EnumerateRepositositoryReferencesQueryRequest ReferencesRequest(string nativeId, string? search, Pagination? pagination) =>
        new()
        {
            EnumerateRepositoryReferencesEvent = new EnumerateRepositoryReferencesEvent
            {
                RepositoryId = MetadataHelper.GenerateRepositoryId("gitlab-connection", nativeId),
                Search = search,
                Pagination = pagination
            }
        };

    private static DiscoveryData DiscoveryData(ScanCompositeProjectionSql scan, string domain, DiscoveryInformation information) =>
        new()
        {
            ScanMessage = new ScanMessage { Id = scan.Id },
            StorageMessage = new SourceCodeDiscoveryStorageMessage<GitLabCredentialsMessage>
            {
                Name = "gitlab-connection",
                Source = string.Empty,
                Credentials = Credentials(domain)
            },
            StorageSpecificDiscoveryData = scan.RepositoryId is null ? null : GitLabDiscoveryData.FromRequestDiscoveryStartEvent(scan),
            DiscoveryInformation = information
        };

    private static string BranchesJson(IEnumerable<string> names) =>
        JsonSerializer.Serialize(names.Select(name => new Dictionary<string, object>
        {
            ["name"] = name, ["commit"] = new { id = "0123abcd" }, ["protected"] = false, ["default"] = name == "develop"
        }));

    private static Task Answer(HttpListenerContext context, int status, string json) =>
        Answer(context, status, Encoding.UTF8.GetBytes(json));

    private static async Task Answer(HttpListenerContext context, int status, byte[] body)
    {
        context.Response.StatusCode = status;
        context.Response.ContentLength64 = body.Length;
        await context.Response.OutputStream.WriteAsync(body);
        context.Response.Close();
    }

    private sealed class Tenant : IEventBusTenantProvider
    {
        public string TenantId => "tenant-1";

        public string GetTenantId() => TenantId;
    }

    private sealed class RecordingEventBus : IStorageEventBusService
    {
        public List<ObjectDiscoveryFinishedEvent> Published { get; } = [];

        public Task PublishObjectDiscoveryFinishedEvent(ObjectDiscoveryFinishedEvent objectDiscoveryFinishedEvent, CancellationToken cancellationToken)
        {
            Published.Add(objectDiscoveryFinishedEvent);
            return Task.CompletedTask;
        }

        public Task SubscribeToRequestDownloadObjectInformationRpcEvent(
            Func<GenerateDownloadObjectInformationRpcEvent, CancellationToken, Task<GenerateObjectDownloadInformationRpcResponse>> handler,
            ProtocolType protocolType, CancellationToken cancellationToken) => throw new NotSupportedException();

        public Task SubscribeToRequestDeleteFilesRemediationEvent(
            Func<RequestDeleteFilesRemediationEvent, CancellationToken, Task> handler,
            ProtocolType protocolType, CancellationToken cancellationToken) => throw new NotSupportedException();

        public Task SubscribeToExtractScanMetadataRequestEvent(
            Func<global::Mddso.Common.Events.WebHooks.ExtractScanMetadataRequest, CancellationToken, Task<global::Mddso.Common.Events.WebHooks.ExtractScanMetadataResponse>> handler,
            global::Mddso.Common.Events.WebHooks.VendorType vendorType, CancellationToken cancellationToken) => throw new NotSupportedException();

        public Task SubscribeToGetWebhookEventTypesRequestEvent(
            Func<global::Mddso.Common.Events.WebHooks.GetWebhookEventTypesRequest, CancellationToken, Task<global::Mddso.Common.Events.WebHooks.GetWebhookEventTypesResponse>> handler,
            global::Mddso.Common.Events.WebHooks.VendorType vendorType, CancellationToken cancellationToken) => throw new NotSupportedException();

        public Task<TResponse> PublishRpc<TRequest, TResponse>(TRequest request, CancellationToken cancellationToken) => throw new NotSupportedException();

        public Task<DetailedScanResultResponse> GetDetailedScanResult(string tenantId, string? repoNativeId, string? recordRevisionId,
            string? containerName, bool onlyFindings) => throw new NotSupportedException();
    }
}
