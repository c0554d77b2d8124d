using Jalridex.Mddso.SourceCode.Clients.Gitea;
using Jalridex.Mddso.SourceCode.Helpers.Gitea;
using Jalridex.Mddso.SourceCode.Models.Gitea;
using jalridex.mdss.eventbus.common;
using Mddso.Common.Events;
using Mddso.Common.Events.Discovery;
using Mddso.Common.Helpers;
using Mddso.Common.Mediator.Integrations.Discovery.EnumerateReferences;
using Mddso.Common.Models;
using Mddso.Common.Models.Pagination;
using Mddso.Common.Services.Interfaces;
using Mddso.Common.Services.Interfaces.ServiceSpecific.Strategies;
using Microsoft.Extensions.DependencyInjection;

namespace Jalridex.Mddso.SourceCode.Tests;

public class GiteaTests
{
    private static ServiceProvider Services() =>
        Program.AddService(new ServiceCollection())
            .BuildServiceProvider();

    private static GiteaPersonalTokenCredentialsMessage Credentials(string domain, string token = "t") =>
        new(domain, new GiteaPersonalTokenSecret(token));

    [Fact]
    public void UrlBuilder_BuildsApiAddresses()
    {
        var builder = new GiteaUrlBuilder("gitea.example.com/");

        Assert.Equal("https://gitea.example.com/api/v1/repos/search?page=2&limit=10&uid=7&q=my%20repo",
            builder.BuildGetRepositoriesUrl("7", "my repo", 2, 10));
        Assert.Equal("https://gitea.example.com/api/v1/repos/o/r/branches", builder.BuildGetBranchesUrl("o/r", null, null));
        Assert.Equal("https://gitea.example.com/api/v1/repos/o/r/branches?page=1&limit=50", builder.BuildGetBranchesUrl("o/r", 1, 50));
        Assert.Equal("https://gitea.example.com/api/v1/repos/o/r/archive/main.zip", builder.BuildRepositoryDownloadLink("o/r", "main", ArchiveType.Zip));
        Assert.Throws<InvalidOperationException>(() => builder.BuildRepositoryDownloadLink("o/r", " ", ArchiveType.Zip));
        Assert.Equal("o_r_main.zip", GiteaClientHelper.GenerateFilename("o/r", "main", ArchiveType.Zip));
    }

    [Fact]
    public async Task EnumerateReferences_SearchesAndPagesBranches()
    {
        await using var host = new LoopbackHost((request, response) =>
        {
            if (request.Headers["Authorization"] != "token t")
            {
                response.StatusCode = 401;
                return "";
            }

            return request.RawUrl == "/api/v1/repos/o/r/branches"
                ? """[{"name":"main"},{"name":"develop"},{"name":"feature-a"},{"name":"feature-b"}]"""
                : """{"id":1,"name":"r","full_name":"o/r","default_branch":"develop"}""";
        });
        var strategy = Services().GetRequiredKeyedService<IEnumerateReferencesStrategy>(ProtocolType.Gitea);

        var response = await strategy.EnumerateReferences(new EnumerateRepositositoryReferencesQueryRequest
        {
            EnumerateRepositoryReferencesEvent = new EnumerateRepositoryReferencesEvent
            {
                RepositoryId = MetadataHelper.GenerateRepositoryId("connection", "o/r"),
                Search = "FEATURE",
                Pagination = new Pagination(pageSize: 1, page: 1)
            }
        }, Credentials(host.Url), CancellationToken.None);

        Assert.Equal(RpcResponse.ResultType.Success, response.Result);
        Assert.Equal(["feature-a"], response.References);
        Assert.Equal(2u, response.TotalReferences);
        Assert.Equal("develop", response.DefaultReference);
    }

    [Fact]
    public async Task EnumerateStorageContent_PageAtAnOffsetStartsThere()
    {
        var all = Enumerable.Range(0, 6).Select(i => $$"""{"id":{{i}},"name":"r{{i}}","full_name":"o/r{{i}}"}""").ToList();
        await using var host = new LoopbackHost((request, response) =>
        {
            if (request.Url!.AbsolutePath == "/api/v1/user")
            {
                return """{"id":1,"login":"u"}""";
            }

            var page = int.Parse(request.QueryString["page"]!);
            var limit = int.Parse(request.QueryString["limit"]!);
            if (page * limit < all.Count)
            {
                response.AddHeader("Link", $"<{request.Url}>; rel=\"next\"");
            }

            return $$"""{"ok":true,"data":[{{string.Join(",", all.Skip((page - 1) * limit).Take(limit))}}]}""";
        });
        var strategy = Services().GetRequiredKeyedService<IEnumerateStorageContentStrategy>(ProtocolType.Gitea);

        var response = await strategy.EnumerateStorageContent(
            new StorageMessage { Id = "s1", Name = "connection" },
            new EnumerateStorageContentEvent
            {
                Pagination = new Pagination { PageSize = 3, Cursor = "1" },
                PrioritizedRepositories = []
            },
            Credentials(host.Url));

        Assert.Equal(RpcResponse.ResultType.Success, response.Result);
        var names = response.Content!["Repositories"]!.AsArray().Select(repository => (string?)repository!["Name"]);
        Assert.Equal(["r1", "r2", "r3"], names);
        Assert.Equal("4", (string?)response.Content["Pagination"]!["Cursor"]);
    }

    [Fact]
    public async Task TestConnection_HostThatDoesNotAnswer_GivesError()
    {
        var strategy = Services().GetRequiredKeyedService<ITestConnectionStrategy>(ProtocolType.Gitea);

        var response = await strategy.TestConnection(
            new TestConnectionCommandRequest { Service = "service", Credentials = Credentials(LoopbackHost.DeadUrl()) },
            CancellationToken.None);

        Assert.Equal(RpcResponse.ResultType.Error, response.Result);
        Assert.Equal("Given Gitea credentials are not valid or expired!", response.ResponseMessage);
    }
}
