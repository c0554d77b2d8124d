using System.Net;
using System.Text.Json;
using Jalridex.Mddso.SourceCode.Clients.Bitbucket;
using Jalridex.Mddso.SourceCode.Clients.Bitbucket.Cloud;
using Jalridex.Mddso.SourceCode.Clients.Bitbucket.DataCenter;
using Jalridex.Mddso.SourceCode.Exceptions.Bitbucket;
using Jalridex.Mddso.SourceCode.Factories.Bitbucket;
using Jalridex.Mddso.SourceCode.Handlers.Bitbucket;
using Jalridex.Mddso.SourceCode.Handlers.Bitbucket.RegularDiscovery;
using Jalridex.Mddso.SourceCode.Helpers.Bitbucket;
using Jalridex.Mddso.SourceCode.Models.Bitbucket;
using jalridex.mdss.eventbus.common;
using Mddso.Common.Events;
using Mddso.Common.Events.Discovery;
using Mddso.Common.Extensions;
using Mddso.Common.Helpers;
using Mddso.Common.Mediator.Integrations.Discovery.EnumerateReferences;
using Mddso.Common.Models.Pagination;
using Mddso.Common.RpcResponses;
using Mddso.Common.Services.Interfaces;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;

namespace Jalridex.Mddso.SourceCode.Tests;

public class BitbucketTests
{
    private static readonly IBitbucketClientFactory ClientFactory =
        new BitbucketClientFactory(new ServiceCollection().AddHttpClient().BuildServiceProvider().GetRequiredService<IHttpClientFactory>());

    [Fact]
    public void Credentials_choose_the_Cloud_or_Data_Center_client_and_its_authorization()
    {
        var cloud = ClientFactory.CreateBitbucketClient(new BitbucketCloudCredentialsMessage("a@b.c", new BitbucketCloudSecret("token")), "MDSecureSupplyChain");
        var dataCenter = ClientFactory.CreateBitbucketClient(
            new BitbucketDataCenterCredentialsMessage("http://127.0.0.1:7990/bitbucket", new BitbucketDataCenterSecret("pat")), "MDSecureSupplyChain");

        Assert.IsAssignableFrom<IBitbucketCloudClient>(cloud);
        Assert.Equal((BitbucketClientType.Cloud, "Basic", Convert.ToBase64String("a@b.c:token"u8)), (cloud.ClientType, cloud.GetScheme(), cloud.GetCredential()));
        Assert.IsAssignableFrom<IBitbucketDataCenterClient>(dataCenter);
        Assert.Equal((BitbucketClientType.DataCenter, "Bearer", "pat"), (dataCenter.ClientType, dataCenter.GetScheme(), dataCenter.GetCredential()));
        Assert.Equal("http://127.0.0.1:7990/bitbucket/rest/api/latest/projects/P/repos/r/archive?at=main&format=zip",
            dataCenter.GetRepositoryDownloadLink("projects/P", "r", "main", ArchiveType.Zip));
        Assert.Throws<BitbucketClientException>(() => ClientFactory.CreateBitbucketClient(
            new BitbucketDataCenterCredentialsMessage("ftp://127.0.0.1", new BitbucketDataCenterSecret("pat")), "MDSecureSupplyChain"));
        Assert.Throws<BitbucketClientException>(() => ClientFactory.CreateBitbucketClient(
            new BitbucketCloudCredentialsMessage("a@b.c", new BitbucketCloudSecret("")), "MDSecureSupplyChain"));
    }

    [Fact]
    public async Task Data_Center_repositories_are_paged_from_the_cursor_offset()
    {
        await using var server = new LoopbackHost((request, response) => Json(response, request.Url!.AbsolutePath switch
        {
            "/rest/api/latest/repos" => DataCenterPage(Enumerable.Range(0, 36).Select(i => new
            {
                slug = $"r{i:00}", name = $"r{i:00}", @public = false, project = new { id = 1, key = "P", name = "Project", type = "NORMAL" }
            }), request),
            var path when path.EndsWith("/default-branch") => new { displayId = "main" },
            _ => null
        }));
        var strategy = new BitbucketEnumerateStorageContentStrategy(ClientFactory, new RepositoryHelper(null!), NullLoggerFactory.Instance);
        var credentials = new BitbucketDataCenterCredentialsMessage(server.Url, new BitbucketDataCenterSecret("pat"));

        async Task<(string Names, string? Cursor)> Page(string? cursor)
        {
            var response = await strategy.EnumerateStorageContent(new StorageMessage { Id = "s" },
                new EnumerateStorageContentEvent { Pagination = new Pagination { PageSize = 10, Cursor = cursor }, PrioritizedRepositories = [] }, credentials);
            Assert.Equal(RpcResponse.ResultType.Success, response.Result);
            return (string.Join(",", response.Content!["Repositories"]!.AsArray().Select(r => (string)r!["Name"]!)), (string?)response.Content["Pagination"]?["Cursor"]);
        }

        static string Names(int first, int count) => string.Join(",", Enumerable.Range(first, count).Select(i => $"P/r{i:00}"));

        Assert.Equal((Names(0, 10), "10"), await Page(null));
        Assert.Equal((Names(25, 10), "35"), await Page("25"));
        Assert.Equal((Names(35, 1), (string?)null), await Page("35"));
    }

    [Fact]
    public async Task Data_Center_references_are_searched_paged_and_counted()
    {
        string[] branches = ["main", "feature-a", "feature-b", "feature-c", "fix-1"];
        await using var server = new LoopbackHost((request, response) => Json(response, request.Url!.AbsolutePath switch
        {
            "/rest/api/latest/projects/P/repos/r/branches" => DataCenterPage(branches
                .Where(b => b.Contains(request.QueryString["filterText"] ?? ""))
                .Select(b => new { displayId = b, latestCommit = "c0ffee" }), request),
            "/rest/api/latest/projects/P/repos/r" => new { slug = "r", name = "r", project = new { id = 1, key = "P", name = "Project", type = "NORMAL" } },
            "/rest/api/latest/projects/P/repos/r/default-branch" => new { displayId = "main" },
            _ => null
        }));
        var strategy = new BitbucketEnumerateReferencesStrategy(ClientFactory, NullLogger<BitbucketEnumerateReferencesStrategy>.Instance);
        var credentials = new BitbucketDataCenterCredentialsMessage(server.Url, new BitbucketDataCenterSecret("pat"));

        Task<EnumerateRepositoryReferenceResponse> References(string? search, Pagination? pagination) =>
            strategy.EnumerateReferences(new EnumerateRepositositoryReferencesQueryRequest
            {
                EnumerateRepositoryReferencesEvent = new EnumerateRepositoryReferencesEvent { RepositoryId = "projects/P/r".EncodeToBase64(), Search = search, Pagination = pagination }
            }, credentials, CancellationToken.None);

        var page = await References("feature", new Pagination(2, 2));
        var none = await References("release", null);

        Assert.Equal((RpcResponse.ResultType.Success, "feature-c", 3u), (page.Result, string.Join(",", page.References), page.TotalReferences));
        Assert.Equal((RpcResponse.ResultType.Success, 0), (none.Result, none.References.Count()));
    }

    [Fact]
    public void Discovery_handler_is_chosen_by_discovery_mode()
    {
        var factory = new BitbucketDiscoveryHandlerFactory(null!, NullLogger<BitbucketStorageDiscoveryHandler>.Instance);

        Assert.IsType<BitbucketStorageDiscoveryHandler>(factory.CreateDiscoveryHandler(DiscoveryMode.Storage));
        Assert.IsType<BitbucketDirectoryDiscoveryHandler>(factory.CreateDiscoveryHandler(DiscoveryMode.Directory));
        Assert.IsType<BitbucketObjectDiscoveryHandler>(factory.CreateDiscoveryHandler(DiscoveryMode.Object));
        Assert.Throws<ArgumentOutOfRangeException>(() => factory.CreateDiscoveryHandler(DiscoveryMode.MultipleArchiveProcessing));
    }

    [Fact]
    public void Storages_are_equal_by_token_and_normalized_domain_or_by_email_and_token()
    {
        BitbucketStorageMessage DataCenter(string domain, string token) =>
            new() { StorageCredentials = new BitbucketDataCenterCredentialsMessage(domain, new BitbucketDataCenterSecret(token)) };
        BitbucketStorageMessage Cloud() => new() { StorageCredentials = new BitbucketCloudCredentialsMessage("a@b.c", new BitbucketCloudSecret("t")) };

        Assert.True(BitbucketServiceEqualityComparer.AreStoragesEqual(DataCenter("https://www.Bitbucket.local/", "t"), DataCenter("bitbucket.local", "t")));
        Assert.False(BitbucketServiceEqualityComparer.AreStoragesEqual(DataCenter("bitbucket.local", "t"), DataCenter("bitbucket.local", "u")));
        Assert.False(BitbucketServiceEqualityComparer.AreStoragesEqual(DataCenter("bitbucket.local", "t"), Cloud()));
        Assert.True(BitbucketServiceEqualityComparer.AreStoragesEqual(Cloud(), Cloud()));
    }

    /// <summary>
    /// One Data Center page of the values, cut by the request's limit and start.
    /// </summary>
    private static object DataCenterPage<T>(IEnumerable<T> values, HttpListenerRequest request)
    {
        var all = values.ToList();
        var limit = int.Parse(request.QueryString["limit"]!);
        var start = int.Parse(request.QueryString["start"]!);
        var isLastPage = start + limit >= all.Count;
        return new { values = all.Skip(start).Take(limit), isLastPage, nextPageStart = isLastPage ? (int?)null : start + limit };
    }

    /// <summary>
    /// The JSON of the route's object, or 404.
    /// </summary>
    private static string Json(HttpListenerResponse response, object? body)
    {
        response.StatusCode = body is null ? 404 : 200;
        return body is null ? "{}" : JsonSerializer.Serialize(body);
    }
}
