using System.Text;
using System.Text.Json.Nodes;
using Jalridex.Mddso.SourceCode.Clients.AzureDevOps;
using Jalridex.Mddso.SourceCode.Helpers.AzureDevOps;
using Jalridex.Mddso.SourceCode.Models.AzureDevOps;
using jalridex.mdss.eventbus.common;
using Mddso.Common.Events;
using Mddso.Common.Events.Discovery;
using Mddso.Common.Helpers;
using Mddso.Common.Mediator.Integrations.Discovery.EnumerateReferences;
using Mddso.Common.Models;
using Mddso.Common.Models.Pagination;
using Mddso.Common.Services.Interfaces;
using Mddso.Common.Services.Interfaces.ServiceSpecific;
using Mddso.Common.Services.Interfaces.ServiceSpecific.Strategies;
using Microsoft.Extensions.DependencyInjection;

namespace Jalridex.Mddso.SourceCode.Tests;

public class AzureDevOpsTests
{
    private const string RepositoryGuid = "2f3c6a1e-0000-4000-8000-000000000001";

    private static readonly AzureDevOpsCredentialsMessage Credentials =
        new(CredentialsType.PersonalToken, "org", new AzureDevOpsSecret("pat"));

    private static ServiceProvider Services() =>
        Program.AddService(new ServiceCollection())
            .BuildServiceProvider();

    [Fact]
    public void UrlBuilder_BuildsRestAddressesWithoutCarryingStateBetweenCalls()
    {
        Environment.SetEnvironmentVariable("AZURE_DEVOPS_URL", null);
        var builder = new AzureDevOpsUrlBuilder("org");
        const string repositories = "https://dev.azure.com/org/_apis/git/repositories";

        Assert.Equal("https://dev.azure.com/org/_apis/projects?api-version=7.1", builder.BuildProjectsUrl());
        Assert.Equal("https://dev.azure.com/org/My%20Project/_apis/git/repositories?api-version=7.1",
            builder.WithProjectName("My Project").BuildRepositoriesUrl());
        Assert.Equal($"{repositories}?api-version=7.1", builder.BuildRepositoriesUrl());
        Assert.Equal($"{repositories}/r1/refs?filter=heads/&api-version=7.1", builder.WithRepository("r1").BuildBranchesUrl());
        Assert.Equal($"{repositories}/r1/pushes?api-version=7.1", builder.WithRepository("r1").BuildPushUrl());
        Assert.Equal(
            $"{repositories}/r1/items?path=/&versionDescriptor.version=feature%2Fx&versionDescriptor.versionType=branch&$format=zip&download=true&api-version=7.1",
            builder.WithRepository("r1").WithBranch("feature/x").BuildRepositoryDownloadLink(ArchiveType.Zip));
        Assert.Equal("r1_main.zip", AzureDevOpsClientHelper.GenerateFilename("r1", "main", ArchiveType.Zip));
    }

    [Fact]
    public async Task EnumerateReferences_SearchesAndPagesBranches()
    {
        await using var host = new LoopbackHost((request, response) =>
        {
            if (request.Headers["Authorization"] != "Basic " + Convert.ToBase64String(Encoding.ASCII.GetBytes(":pat")))
            {
                response.StatusCode = 401;
                return "";
            }

            return request.RawUrl!.StartsWith($"/org/_apis/git/repositories/{RepositoryGuid}/refs?filter=heads/")
                ? """{"value":[{"name":"refs/heads/main","objectId":"a"},{"name":"refs/heads/feature/one","objectId":"b"},{"name":"refs/heads/feature/two","objectId":"c"},{"name":"refs/heads/fix","objectId":"d"}]}"""
                : RepositoryJson("repo", "refs/heads/main");
        });
        Environment.SetEnvironmentVariable("AZURE_DEVOPS_URL", host.Url);
        var strategy = Services().GetRequiredKeyedService<IEnumerateReferencesStrategy>(ProtocolType.AzureDevOps);

        var response = await strategy.EnumerateReferences(new EnumerateRepositositoryReferencesQueryRequest
        {
            EnumerateRepositoryReferencesEvent = new EnumerateRepositoryReferencesEvent
            {
                RepositoryId = MetadataHelper.GenerateRepositoryId("connectionproject", RepositoryGuid),
                Search = "feature",
                Pagination = new Pagination(pageSize: 1, page: 2)
            }
        }, Credentials, CancellationToken.None);

        Assert.Equal(RpcResponse.ResultType.Success, response.Result);
        Assert.Equal(["feature/two"], response.References);
        Assert.Equal(2u, response.TotalReferences);
        Assert.Equal("main", response.DefaultReference);
    }

    [Fact]
    public async Task EnumerateStorageContent_PagedListingKeepsOnlySearchMatches()
    {
        await using var host = new LoopbackHost((request, _) =>
            $$"""{"value":[{{RepositoryJson("api-one", null)}},{{RepositoryJson("web", null)}},{{RepositoryJson("api-two", null)}}]}""");
        Environment.SetEnvironmentVariable("AZURE_DEVOPS_URL", host.Url);
        var strategy = Services().GetRequiredKeyedService<IEnumerateStorageContentStrategy>(ProtocolType.AzureDevOps);

        var response = await strategy.EnumerateStorageContent(
            new StorageMessage { Id = "s1", Name = "connection" },
            new EnumerateStorageContentEvent
            {
                Search = "api",
                Pagination = new Pagination { PageSize = 10, ContentFilter = "project" },
                PrioritizedRepositories = []
            },
            Credentials);

        Assert.Equal(RpcResponse.ResultType.Success, response.Result);
        var names = response.Content!["Repositories"]!.AsArray().Select(repository => (string?)repository!["Name"]);
        Assert.Equal(["api-one", "api-two"], names);
    }

    [Fact]
    public async Task TestConnection_HostThatDoesNotAnswer_GivesError()
    {
        Environment.SetEnvironmentVariable("AZURE_DEVOPS_URL", LoopbackHost.DeadUrl());
        var strategy = Services().GetRequiredKeyedService<ITestConnectionStrategy>(ProtocolType.AzureDevOps);

        var response = await strategy.TestConnection(
            new TestConnectionCommandRequest { Service = "service", Credentials = Credentials }, CancellationToken.None);

        Assert.Equal(RpcResponse.ResultType.Error, response.Result);
    }

    private static string RepositoryJson(string name, string? defaultBranch) =>
        new JsonObject
        {
            ["id"] = name == "repo" ? RepositoryGuid : Guid.NewGuid().ToString(),
            ["name"] = name,
            ["url"] = "https://example/" + name,
            ["project"] = new JsonObject { ["id"] = "p1", ["name"] = "project" },
            ["defaultBranch"] = defaultBranch,
            ["remoteUrl"] = "https://example/git/" + name,
            ["size"] = 1
        }.ToJsonString();
}
