/*
 * Exercises the Gitea jobs by posting JSON to the platform routes and checking the replies, the
 * store's repositories and the outbox. The pagination helper and client factory are resolved from
 * vcs.Services and called directly, and the URL builder is tested on its own. Unlike the GitLab
 * tests, repository ids wrap the full name itself, and Post never checks the status. Error cases
 * are therefore read from the reply body.
 */
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using Jalridex.Mddso.SourceCode.Clients.Gitea;
using Jalridex.Mddso.SourceCode.Factories.Gitea;
using Jalridex.Mddso.SourceCode.Helpers.Gitea;
using Jalridex.Mddso.SourceCode.Models.Gitea;
using Mddso.Common.Helpers;
using Mddso.Common.Models.Pagination;
using Mddso.Common.Services.Interfaces;
using Microsoft.Extensions.DependencyInjection;

namespace Jalridex.Mddso.SourceCode.Tests;

/// <summary>
/// The Gitea jobs through the platform stand-in's routes, against the VcsServer's example data
/// (storage-gitea: alice's token; alice/one, alice/two, team/three; team/three scanned before).
/// </summary>
public class GiteaTests(VcsFixture vcs) : IClassFixture<VcsFixture>
{
    /// <summary>
    /// The status is not checked, so error replies come back as bodies with "result" or "error" for
    /// the test to inspect.
    /// </summary>
    private async Task<JsonObject> Post(string route, object body)
    {
        var response = await vcs.Platform.PostAsJsonAsync(route, body);
        return (await response.Content.ReadFromJsonAsync<JsonObject>())!;
    }

    // The credentials' type discriminator is read by its exact name, so the JSON is written as is.
    private JsonNode Credentials(string token) =>
        JsonNode.Parse($$$"""{"CredentialsType":1,"Domain":"{{{vcs.VcsUrl}}}","Secret":{"AccessToken":"{{{token}}}"}}""")!;

    /// <summary>
    /// The platform id wraps the full "owner/name" directly, with no numeric project id in between.
    /// </summary>
    private static string RepositoryId(string fullName) => MetadataHelper.GenerateRepositoryId("gitea-alice", fullName);

    /// <summary>
    /// Throws if content or Repositories is missing, so even an empty result must carry an empty
    /// array.
    /// </summary>
    private static string[] Names(JsonObject response) =>
        response["content"]!["Repositories"]!.AsArray().Select(r => (string)r!["FullName"]!).ToArray();

    [Theory]
    [InlineData("token-alice", "Success", null)]
    [InlineData("token-unknown", "Error", "Given Gitea credentials are not valid or expired!")]
    public async Task TestConnection_ChecksTheToken(string token, string result, string? message)
    {
        // A known token gives Success with no message; an unknown one gives Error with a fixed
        // message.
        var response = await Post("strategy/test-connection/Gitea", new
        {
            service = "gitea",
            credentials = Credentials(token)
        });

        Assert.Equal(result, (string?)response["result"]);
        Assert.Equal(message, (string?)response["responseMessage"]);
    }

    [Fact]
    public async Task Workspaces_AreNotSupported()
    {
        var response = await Post("strategy/workspaces/Gitea", new { storageId = "storage-gitea" });

        Assert.Equal("Failure", (string?)response["result"]);
        Assert.Equal("Gitea does not support workspaces", (string?)response["responseMessage"]);
        Assert.Empty(response["resources"]!.AsArray());
    }

    [Fact]
    public async Task EnumerateStorageContent_ListsSearchesAndPagesScannedRepositoriesFirst()
    {
        // An empty event lists all three projects sorted by name, and a search for "T" matches
        // without regard to case.
        var all = await Post("strategy/content/Gitea", new { storageId = "storage-gitea", @event = new { } });
        Assert.Equal(["alice/one", "alice/two", "team/three"], Names(all));

        var search = await Post("strategy/content/Gitea", new { storageId = "storage-gitea", @event = new { search = "T" } });
        Assert.Equal(["alice/two", "team/three"], Names(search));

        // The first page starts with the storage's scanned repository; the next one goes on at
        // the cursor and leaves it out.
        var first = await Post("strategy/content/Gitea", new { storageId = "storage-gitea", @event = new { pagination = new { pageSize = 2 } } });
        // The scanned team/three comes first even though it sorts last, followed by one paged
        // project.
        Assert.Equal(["team/three", "alice/one"], Names(first));
        // The second call sends back the first reply's cursor and prioritized list. team/three is
        // not shown again, and alice/two ends the listing with no Pagination.
        var next = await Post("strategy/content/Gitea", new
        {
            storageId = "storage-gitea",
            @event = new { pagination = first["content"]!["Pagination"]!.DeepClone(), prioritizedRepositories = first["content"]!["PrioritizedRepositories"]!.DeepClone() }
        });
        Assert.Equal(["alice/two"], Names(next));
        Assert.Null(next["content"]!["Pagination"]);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task EnumerateStorageContent_SearchWithoutMatchesIsAnEmptySuccess(bool paged)
    {
        // With or without pagination, a search that matches nothing is still a Success with an
        // empty Repositories array.
        var response = await Post("strategy/content/Gitea", new
        {
            storageId = "storage-gitea",
            @event = new { search = "no-such-name", pagination = paged ? new { pageSize = 2 } : null }
        });

        Assert.Equal("Success", (string?)response["result"]);
        Assert.Empty(Names(response));
    }

    [Theory]
    [InlineData(null, 0, new[] { "develop", "main" }, 2)]
    [InlineData("DEV", 0, new[] { "develop" }, 1)]
    [InlineData(null, 2, new[] { "main" }, 2)]
    public async Task EnumerateReferences_SearchesAndPagesBranches(string? search, int page, string[] references, int total)
    {
        // A page of 0 here means no pagination is sent. With a page size of 1, page 2 yields main
        // while the total stays 2, and "DEV" filters to develop with a total of 1.
        var response = await Post("strategy/references/Gitea", new
        {
            storageId = "storage-gitea",
            @event = new { repositoryId = RepositoryId("team/three"), search, pagination = page == 0 ? null : new { pageSize = 1, page } }
        });

        Assert.Equal("Success", (string?)response["result"]);
        Assert.Equal(references, response["references"]!.AsArray().Select(r => (string)r!).ToArray());
        Assert.Equal(total, (int)response["totalReferences"]!);
        Assert.Equal("main", (string?)response["defaultReference"]);
    }

    [Fact]
    public async Task Discovery_UnpacksTheBranchArchiveIntoOneObjectPerFile()
    {
        var response = await Post("discovery/Gitea", new
        {
            storageId = "storage-gitea",
            scan = new { id = "scan-discovery", repositoryId = RepositoryId("alice/one"), repositoryReference = "develop" }
        });

        // Each file of the archive becomes one object, with paths rooted at the repository name
        // folder "one/".
        Assert.Equal("Success", (string?)response["state"]);
        Assert.Equal(
            ["one/README.md", "one/docs/guide/intro.md", "one/src/app.js", "one/src/lib/feature.js", "one/src/lib/util.js"],
            response["discoveredObjects"]!.AsArray().Select(o => (string)o!["objectInformation"]!["path"]!).Order(StringComparer.Ordinal));
    }

    [Theory]
    [InlineData("workflow-off", false)]
    [InlineData("workflow-soft-delete-blocked", true)]
    public async Task SoftDelete_RemovesTheBlockedFileOnlyWhenTheWorkflowSaysSo(string workflow, bool deletes)
    {
        // The head commit and the outbox size are recorded before the run, to be compared after
        // it.
        var repository = vcs.Store.Find("alice", "two")!;
        var before = (await vcs.Store.LastCommit(repository, "develop"))!;
        var audits = (await vcs.Platform.GetFromJsonAsync<JsonArray>("outbox"))!.Count;

        var response = await vcs.Bus("RequestDeleteFilesRemediation", "Gitea", new
        {
            scan = new
            {
                id = "scan-gitea",
                storageId = "storage-gitea",
                scanExtProps = new { workflowId = workflow, protocolType = "Gitea", repositoryReference = "develop", repositoryId = RepositoryId("alice/two") }
            }
        });

        response.EnsureSuccessStatusCode();
        var after = (await vcs.Store.LastCommit(repository, "develop"))!;
        var outbox = (await vcs.Platform.GetFromJsonAsync<JsonArray>("outbox"))!;
        // The unblocked README.md survives in both cases.
        Assert.NotNull(await vcs.Store.File(repository, "develop", "README.md"));
        if (!deletes)
        {
            // With the off workflow there is no new commit and no audit event.
            Assert.Equal(before.Sha, after.Sha);
            Assert.Equal(audits, outbox.Count);
            return;
        }

        Assert.Equal(VcsFixture.SoftDeleteCommitMessage, after.Message);
        // The soft delete adds exactly one commit on top of the previous head, removes the blocked
        // file and logs its audit event last.
        Assert.Equal([before.Sha], after.Parents);
        Assert.Null(await vcs.Store.File(repository, "develop", "src/lib/util.js"));
        Assert.Equal("util.js was soft deleted", (string?)outbox[^1]!["body"]!["message"]);
    }

    [Theory]
    [InlineData("strategy/references/Gitea", "Error")]
    [InlineData("strategy/content/Gitea", "Error")]
    [InlineData("discovery/Gitea", "Archive discovery failed with result: Error")]
    public async Task A_repository_branch_or_token_the_host_does_not_know_gives_the_strategy_error(string route, string expected)
    {
        // One body serves all three routes. Content gets an unknown token, references gets a
        // repository the host lacks, and discovery gets a branch that does not exist.
        var response = await Post(route, new
        {
            storageId = "storage-gitea",
            credentials = route.Contains("content") ? Credentials("token-unknown") : null,
            @event = new { repositoryId = RepositoryId("alice/missing") },
            scan = new { id = "scan-error", repositoryId = RepositoryId("alice/one"), repositoryReference = "missing" }
        });

        // Strategy routes answer with "result", and failed discovery answers with "error", so
        // whichever is present is compared.
        Assert.Equal(expected, (string?)(response["result"] ?? response["error"]));
    }

    [Theory]
    [InlineData(2, false)]
    [InlineData(3, true)]
    public async Task PaginationHelper_IsLastPageOnlyWhenNoRepositoryIsLeftAtTheCursor(int cursor, bool isLastPage)
    {
        // With three repositories visible to the token, cursor 2 still has one left and is not the
        // last page, while cursor 3 has none.
        var client = vcs.Services.GetRequiredService<IGiteaClientFactory>().CreateClient(new GiteaPersonalTokenCredentialsMessage(vcs.VcsUrl, new GiteaPersonalTokenSecret("token-alice")));

        Assert.Equal(isLastPage, await vcs.Services.GetRequiredService<IGiteaPaginationHelper>().IsLastPage(client, cursor, CancellationToken.None));
    }

    [Fact]
    public async Task PaginationHelper_PassesOnACancellationAndLeavesTheRepositoriesToCome()
    {
        var client = vcs.Services.GetRequiredService<IGiteaClientFactory>().CreateClient(new GiteaPersonalTokenCredentialsMessage(vcs.VcsUrl, new GiteaPersonalTokenSecret("token-alice")));
        List<PrioritizedRepositories> prioritized = [new() { RepositoryId = "alice/one" }, new() { RepositoryId = "team/three" }];

        // A token cancelled in advance must make the call throw before any prioritized repository
        // is marked as shown.
        await Assert.ThrowsAnyAsync<Exception>(() => vcs.Services.GetRequiredService<IGiteaPaginationHelper>()
            .GetValidatedScannedRepositories(client, "gitea-alice", prioritized, 2, new CancellationToken(true)));
        Assert.DoesNotContain(prioritized, repository => repository.WasShown);
    }

    [Fact]
    public void UrlBuilder_BuildsApiAddresses()
    {
        // The builder adds https and drops the trailing slash. It percent-encodes the search, adds
        // paging to branches only when both values are given, rejects a blank reference, and
        // GenerateFilename turns the slash into an underscore.
        var builder = new GiteaUrlBuilder("gitea.example.com/");

        Assert.Equal("https://gitea.example.com/api/v1/repos/search?page=2&limit=10&uid=7&q=my%20repo",
            builder.BuildGetRepositoriesUrl("7", "my repo", 2, 10));
        Assert.Equal("https://gitea.example.com/api/v1/repos/o/r/branches", builder.BuildGetBranchesUrl("o/r", null, null));
        Assert.Equal("https://gitea.example.com/api/v1/repos/o/r/branches?page=1&limit=50", builder.BuildGetBranchesUrl("o/r", 1, 50));
        Assert.Equal("https://gitea.example.com/api/v1/repos/o/r/archive/main.zip", builder.BuildRepositoryDownloadLink("o/r", "main", ArchiveType.Zip));
        Assert.Throws<InvalidOperationException>(() => builder.BuildRepositoryDownloadLink("o/r", " ", ArchiveType.Zip));
        Assert.Equal("o_r_main.zip", GiteaClientHelper.GenerateFilename("o/r", "main", ArchiveType.Zip));
    }
}
