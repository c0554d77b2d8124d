using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using jalridex.mdss.eventbus.common;
using Jalridex.Mddso.SourceCode.Helpers.GitHub;
using Jalridex.Mddso.SourceCode.Models.GitHub;
using Mddso.Common.Events.Discovery;
using Mddso.Common.Helpers;
using Mddso.Common.Models;
using Mddso.Common.Models.Pagination;
using Mddso.Common.Services.Interfaces.ServiceSpecific.Strategies;
using Microsoft.Extensions.DependencyInjection;
using Octokit.GraphQL;

namespace Jalridex.Mddso.SourceCode.Tests;

public class GitHubTests
{
    private static readonly ServiceProvider Services = Program.AddService(new ServiceCollection())
        .BuildServiceProvider();

    [Fact]
    public async Task Repositories_query_asks_for_every_affiliation_and_maps_the_answer()
    {
        var connection = new AnsweringConnection("""
            {"data":{"viewer":{"repositories":{"pageInfo":{"hasNextPage":true,"endCursor":"c2"},"totalCount":7,"nodes":[
              {"databaseId":1234567890,"name":"r","isPrivate":true,"defaultBranchRef":{"name":"main"},"nameWithOwner":"org/r",
               "licenseInfo":{"name":"MIT"},"owner":{"login":"org"},"isInOrganization":true,
               "createdAt":"2020-01-01T00:00:00Z","pushedAt":null,"updatedAt":"2021-01-01T00:00:00Z"},
              {"databaseId":2,"name":"empty","isPrivate":false,"defaultBranchRef":null,"nameWithOwner":"me/empty",
               "licenseInfo":null,"owner":{"login":"me"},"isInOrganization":false,
               "createdAt":"2020-01-01T00:00:00Z","pushedAt":null,"updatedAt":"2020-01-01T00:00:00Z"}]}}}}
            """);

        var page = await connection.Run(new GitHubQueryHelper().GetRepositoriesQuery(2, "c1"));

        Assert.Contains("""viewer{repositories(first:2,after:"c1",ownerAffiliations:[OWNER,COLLABORATOR,ORGANIZATION_MEMBER])""", connection.Query);
        Assert.DoesNotContain("affiliations:", connection.Query.Replace("ownerAffiliations:", ""));
        Assert.Equal((true, "c2", 7), (page.HasNextPage, page.EndCursor, page.TotalRepositories));
        Assert.Equal(new OctokitRepository
        {
            Id = 1234567890, Name = "r", IsPrivate = true, DefaultBranch = "main", NameWithOwner = "org/r", LicenseName = "MIT",
            Owner = "org", IsInOrganization = true, CreatedAt = new DateTimeOffset(2020, 1, 1, 0, 0, 0, TimeSpan.Zero),
            UpdatedAt = new DateTimeOffset(2021, 1, 1, 0, 0, 0, TimeSpan.Zero)
        }, page.Repositories[0]);
        Assert.Equal(("Unknown", "Unknown"), (page.Repositories[1].DefaultBranch, page.Repositories[1].LicenseName));
        await connection.Run(new GitHubQueryHelper().GetRepositoriesQuery(1));
        Assert.DoesNotContain("after:", connection.Query);
    }

    [Fact]
    public async Task Storage_content_drops_shown_repositories_and_follows_the_cursor_to_fill_the_page()
    {
        await using var graphQl = new LoopbackHost((request, _) =>
        {
            Assert.Equal("bearer t", request.Headers["Authorization"]);
            var query = JsonDocument.Parse(request.InputStream).RootElement.GetProperty("query").GetString()!;
            return query.Contains("after:\"p1\"") ? Page(false, "p2", 3) : Page(true, "p1", 1, 2);
        });
        var strategy = Services.GetRequiredKeyedService<IEnumerateStorageContentStrategy>(ProtocolType.GitHub);
        var storage = new StorageMessage { Id = "s", Name = "conn" };
        var enumerate = new EnumerateStorageContentEvent
        {
            Pagination = new Pagination { PageSize = 2 },
            PrioritizedRepositories = [new PrioritizedRepositories { RepositoryId = "1", WasShown = true }]
        };

        var wrongCredentials = await strategy.EnumerateStorageContent(storage, enumerate, credentials: null);
        Environment.SetEnvironmentVariable("GITHUB_GRAPHQL_URL", graphQl.Url);
        try
        {
            var response = await strategy.EnumerateStorageContent(storage, enumerate, PersonalToken("http://127.0.0.1:1"));

            Assert.Equal(RpcResponse.ResultType.Failure, wrongCredentials.Result);
            Assert.Equal(RpcResponse.ResultType.Success, response.Result);
            var content = response.Content!;
            Assert.Equal(["2", "3"], content["Repositories"]!.AsArray().Select(r => MetadataHelper.GetRepoNativeId((string?)r!["Id"])));
            Assert.Null(content["Pagination"]);
        }
        finally
        {
            Environment.SetEnvironmentVariable("GITHUB_GRAPHQL_URL", null);
        }

        static string Page(bool hasNextPage, string endCursor, params int[] ids) => new JsonObject
        {
            ["data"] = new JsonObject
            {
                ["viewer"] = new JsonObject
                {
                    ["repositories"] = new JsonObject
                    {
                        ["pageInfo"] = new JsonObject { ["hasNextPage"] = hasNextPage, ["endCursor"] = endCursor },
                        ["totalCount"] = 3,
                        ["nodes"] = new JsonArray(ids.Select(id => (JsonNode)new JsonObject
                        {
                            ["databaseId"] = id, ["name"] = $"r{id}", ["nameWithOwner"] = $"o/r{id}", ["owner"] = new JsonObject { ["login"] = "o" },
                            ["createdAt"] = "2020-01-01T00:00:00Z", ["updatedAt"] = "2020-01-01T00:00:00Z"
                        }).ToArray())
                    }
                }
            }
        }.ToJsonString();
    }

    [Fact]
    public async Task App_credentials_sign_their_app_id_and_test_with_the_installation_token()
    {
        using var rsa = RSA.Create(2048);
        await using var host = new LoopbackHost((request, response) =>
        {
            (response.StatusCode, var json) = (request.HttpMethod, request.Url!.PathAndQuery, request.Headers["Authorization"]) switch
            {
                ("POST", "/api/v3/app/installations/42/access_tokens", { } jwt) when JwtIssuer(jwt) == "7" =>
                    (201, """{"token":"ghs_1","expires_at":"2030-01-01T00:00:00Z"}"""),
                ("GET", "/api/v3/installation/repositories?per_page=1&page=1", "Token ghs_1") =>
                    (200, """{"total_count":1,"repositories":[{"id":5,"name":"r"}]}"""),
                _ => (404, """{"message":"Not Found"}""")
            };
            return json;
        });
        var strategy = Services.GetRequiredKeyedService<ITestConnectionStrategy>(ProtocolType.GitHub);
        var credentials = new GitHubAppCredentialsMessage(host.Url, new GitHubAppSecret("7", "42", rsa.ExportRSAPrivateKeyPem()));

        var response = await strategy.TestConnection(new TestConnectionCommandRequest { Credentials = credentials }, CancellationToken.None);

        Assert.Equal(RpcResponse.ResultType.Success, response.Result);

        static string? JwtIssuer(string authorization)
        {
            var payload = authorization["Bearer ".Length..].Split('.')[1].Replace('-', '+').Replace('_', '/');
            payload = payload.PadRight(payload.Length + (4 - payload.Length % 4) % 4, '=');
            return JsonDocument.Parse(Convert.FromBase64String(payload)).RootElement.GetProperty("iss").GetString();
        }
    }

    [Fact]
    public async Task Test_connection_fails_when_the_host_does_not_answer()
    {
        var strategy = Services.GetRequiredKeyedService<ITestConnectionStrategy>(ProtocolType.GitHub);

        var response = await strategy.TestConnection(
            new TestConnectionCommandRequest { Credentials = PersonalToken(LoopbackHost.DeadUrl()) }, CancellationToken.None);

        Assert.Equal(RpcResponse.ResultType.Failure, response.Result);
    }

    private static GitHubPersonalTokenCredentialsMessage PersonalToken(string domain) => new(domain, new GitHubPersonalTokenSecret("t"));

    /// <summary>Answers GraphQL queries with a fixed JSON text and keeps the last query sent.</summary>
    private sealed class AnsweringConnection(string answer) : IConnection
    {
        public string Query { get; private set; } = string.Empty;

        public Task<string> Run(string query, CancellationToken cancellationToken = default)
        {
            Query = JsonDocument.Parse(query).RootElement.GetProperty("query").GetString()!;
            return Task.FromResult(answer);
        }
    }
}
