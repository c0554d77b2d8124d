/*
 * Drives the Azure DevOps source-code service end to end through the fixture's platform routes,
 * its bus and its registered services, against the local server's organization and the
 * repositories of its two projects. Most tests post JSON with Post, which asserts a success status
 * and returns the body as a JsonObject. Content wraps the content route and also requires a
 * Success result. Repository ids come from RepositoryId, which reads GUIDs from the fixture's
 * store, so the tests depend on the store holding each named repository. Paged content calls are
 * chained by copying each answer's Pagination and PrioritizedRepositories into the next request,
 * which is how the service carries its walking state between pages.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using Jalridex.Mddso.SourceCode.Clients.AzureDevOps;
using Jalridex.Mddso.SourceCode.Exceptions.AzureDevOps;
using Jalridex.Mddso.SourceCode.Factories.AzureDevOps;
using Jalridex.Mddso.SourceCode.Helpers.AzureDevOps;
using Jalridex.Mddso.SourceCode.Models.AzureDevOps;
using Mddso.Common.Helpers;
using Mddso.Common.Models.Pagination;
using Mddso.Common.Services.Interfaces;
using Mddso.Common.Services.Interfaces.ServiceSpecific;
using Microsoft.Extensions.DependencyInjection;

namespace Jalridex.Mddso.SourceCode.Tests;

/// <summary>
/// The Azure DevOps jobs through the platform routes against the VcsServer's organization
/// "example", whose projects are the owners alice and team.
/// </summary>
public class AzureDevOpsTests(VcsFixture vcs) : IClassFixture<VcsFixture>
{
    /// <summary>
    /// Storage id sent in place of credentials; every route request here uses it except the
    /// connection test and the failure cases that post raw credentials.
    /// </summary>
    private const string Storage = "storage-azure-devops";

    /// <summary>
    /// Credentials are posted raw rather than through the storage, so only the token decides the
    /// answer. An unknown token still gets a successful HTTP answer carrying Error, because Post
    /// would fail the test otherwise.
    /// </summary>
    [Theory]
    [InlineData("token-alice", "Success")]
    [InlineData("token-unknown", "Error")]
    public async Task TestConnection_succeeds_with_a_good_token_only(string token, string result)
    {
        var response = await Post("strategy/test-connection/AzureDevOps", new { service = "azure-devops", credentials = Credentials(token) });

        Assert.Equal(result, (string?)response["result"]);
    }

    [Fact]
    public async Task Workspaces_are_the_projects()
    {
        // Each resource is the name of one of the organization's projects, in the order asserted
        // below.
        var response = await Post("strategy/workspaces/AzureDevOps", new { storageId = Storage });

        Assert.Equal(["alice", "team"], response["resources"]!.AsArray().Select(resource => (string?)resource));
    }

    /// <summary>
    /// Without pagination the whole organization is returned. A search of "T" keeps two and three
    /// but not one, so matching ignores case and looks anywhere in the name.
    /// </summary>
    [Theory]
    [InlineData(null, new[] { "one", "two", "three" })]
    [InlineData("T", new[] { "two", "three" })]
    public async Task Repositories_unpaged_are_the_organization_s_or_the_search_matches(string? search, string[] names)
    {
        var content = await Content(new { search });

        Assert.Equal(names, Names(content));
        // An unpaged answer carries no Pagination object, so there is no cursor to continue from.
        Assert.Null(content["Pagination"]);
    }

    [Fact]
    public async Task Repositories_paged_walk_the_project_from_the_cursor_and_keep_search_matches()
    {
        // With pageSize 1 and contentFilter naming the project, the first page holds "one" and its
        // cursor is "1". An empty prioritized list means no scanned repositories are put first.
        var first = await Content(new { pagination = new { pageSize = 1, contentFilter = "alice" }, prioritizedRepositories = Array.Empty<object>() });
        // Copying back the returned Pagination and PrioritizedRepositories continues the walk. The
        // project's last repository comes next, so the answer has no Pagination.
        var next = await Content(new { pagination = first["Pagination"], prioritizedRepositories = first["PrioritizedRepositories"] });
        // Paging with search: "tw" matches only "two", even though the page has room for five.
        var searched = await Content(new { search = "tw", pagination = new { pageSize = 5, contentFilter = "alice" }, prioritizedRepositories = Array.Empty<object>() });

        Assert.Equal(["one"], Names(first));
        Assert.Equal("1", (string?)first["Pagination"]!["Cursor"]);
        Assert.Equal(["two"], Names(next));
        Assert.Null(next["Pagination"]);
        Assert.Equal(["two"], Names(searched));
    }

    [Fact]
    public async Task Repositories_paged_show_the_storage_s_scanned_repository_first()
    {
        // No prioritizedRepositories is sent, so the storage's own scanned repository, "two",
        // fills the first page and is flagged WasShown in the returned list.
        var first = await Content(new { pagination = new { pageSize = 1, contentFilter = "alice" } });
        var next = await Content(new { pagination = first["Pagination"], prioritizedRepositories = first["PrioritizedRepositories"] });

        Assert.Equal(["two"], Names(first));
        Assert.True((bool)first["PrioritizedRepositories"]![0]!["WasShown"]!);
        // Because "two" comes back flagged, the next page lists the project's other repository and
        // does not repeat it.
        Assert.Equal(["one"], Names(next));
    }

    [Fact]
    public async Task Repositories_paged_keep_the_cursor_on_a_page_of_scanned_repositories_only()
    {
        // Of the two prioritized entries, only the project's own "two" can be shown, and the other
        // project's "three" is passed over. The expected pages are "one", then "two", then
        // nothing. The third request resumes from the unchanged cursor, and "two", already shown,
        // is not listed again.
        var first = await Content(new
        {
            pagination = new { pageSize = 1, contentFilter = "alice" }, prioritizedRepositories = new[] { Prioritized("team", "three"), Prioritized("alice", "two") }
        });
        var second = await Content(new { pagination = first["Pagination"], prioritizedRepositories = first["PrioritizedRepositories"] });
        var third = await Content(new { pagination = second["Pagination"], prioritizedRepositories = second["PrioritizedRepositories"] });

        Assert.Equal([["one"], ["two"]], new[] { Names(first), Names(second) });
        Assert.Empty(Names(third));
        Assert.Null(third["Pagination"]);
    }

    [Theory]
    [InlineData(null, 0, new[] { "develop", "main" }, 2u)]
    [InlineData("dev", 0, new[] { "develop" }, 1u)]
    [InlineData(null, 2, new[] { "main" }, 2u)]
    public async Task References_are_the_branches_searched_and_paged_with_the_default(string? search, int page, string[] references, uint total)
    {
        // Page 0 stands for no pagination. With pageSize 1, page 2 is "main", the second branch in
        // name order.
        var response = await Post("strategy/references/AzureDevOps", new
        {
            storageId = Storage,
            @event = new { repositoryId = RepositoryId("alice", "one"), search, pagination = page == 0 ? null : new { pageSize = 1, page } }
        });

        Assert.Equal("Success", (string?)response["result"]);
        Assert.Equal(references, response["references"]!.AsArray().Select(reference => (string?)reference));
        // totalReferences counts the branches left after the search but before paging: 1 for
        // "dev", 2 otherwise. The default stays main even when the search leaves it out.
        Assert.Equal((total, "main"), ((uint)response["totalReferences"]!, (string?)response["defaultReference"]));
    }

    [Fact]
    public async Task Discovery_finds_one_object_per_file_of_the_branch_zip()
    {
        // Each file in develop's archive becomes its own discovered object. Paths are sorted
        // ordinally because the response order isn't asserted.
        var response = await Post("discovery/AzureDevOps", new
        {
            storageId = Storage,
            scan = new { id = "scan-discovery", repositoryId = RepositoryId("alice", "one"), repositoryReference = "develop" }
        });

        Assert.Equal("Success", (string?)response["state"]);
        Assert.Equal(["README.md", "docs/guide/intro.md", "src/app.js", "src/lib/feature.js", "src/lib/util.js"],
            response["discoveredObjects"]!.AsArray().Select(found => (string)found!["objectInformation"]!["path"]!).Order(StringComparer.Ordinal));
    }

    [Theory]
    [InlineData("workflow-off", "develop", false)]
    [InlineData("workflow-soft-delete-blocked", "develop", true)]
    [InlineData("workflow-soft-delete-blocked", "no-such-branch", false)]
    public async Task SoftDelete_removes_the_blocked_file_of_the_scanned_branch_and_audits_it(string workflow, string branch, bool deletes)
    {
        // The head of develop and the audit count are taken first, so the cases that must not
        // delete can prove that nothing was committed or audited.
        var repository = vcs.Store.Find("team", "three")!;
        var head = await vcs.Store.ResolveCommit(repository, "develop");
        var audits = await Audits();

        // The request goes through the bus, not a route. The workflow decides whether deletion is
        // wanted, and the reference names the branch to act on.
        var response = await vcs.Bus("RequestDeleteFilesRemediation", "AzureDevOps", new
        {
            scan = new
            {
                id = "scan-azure-devops", storageId = Storage,
                scanExtProps = new { workflowId = workflow, protocolType = "AzureDevOps", repositoryId = RepositoryId("team", "three"), repositoryReference = branch }
            }
        });

        Assert.Equal(HttpStatusCode.NoContent, response.StatusCode);
        // util.js survives in every case, so only the blocked file, feature.js, may be touched.
        Assert.NotNull(await vcs.Store.File(repository, "develop", "src/lib/util.js"));
        // A workflow without soft delete, or a branch the repository lacks, must leave develop's
        // head and the audit count as they were.
        if (!deletes)
        {
            Assert.Equal((head, audits), (await vcs.Store.ResolveCommit(repository, "develop"), await Audits()));
            return;
        }

        Assert.Null(await vcs.Store.File(repository, "develop", "src/lib/feature.js"));
        // The deletion is a new commit on develop with the fixture's soft-delete message, and it
        // adds exactly one audit entry.
        Assert.Equal(VcsFixture.SoftDeleteCommitMessage, (await vcs.Store.LastCommit(repository, "develop"))!.Message);
        Assert.Equal(audits + 1, await Audits());
    }

    [Fact]
    public async Task PaginationHelper_shows_prioritized_repositories_of_the_project_only_and_moves_on_past_the_others()
    {
        // Calls the helper directly with page size 2. The list mixes the other project's
        // repository, a GUID the server doesn't know, and two of the requested project's
        // repositories.
        var helper = vcs.Services.GetRequiredService<IAzureDevOpsPaginationHelper>();
        var client = Client();
        List<PrioritizedRepositories> prioritized =
        [
            Prioritized("team", "three"), new() { RepositoryId = Guid.NewGuid().ToString() }, Prioritized("alice", "two"), Prioritized("alice", "one")
        ];

        // The same list is passed twice. The first call ends with no repositories after passing
        // the foreign and unknown entries. The second returns "two" and "one" in list order.
        var first = await helper.GetValidatedScannedRepositories(client, "connection", "alice", prioritized, 2, CancellationToken.None);
        var next = await helper.GetValidatedScannedRepositories(client, "connection", "alice", prioritized, 2, CancellationToken.None);

        Assert.Empty(first.Repositories);
        Assert.Equal(["two", "one"], next.Repositories.Select(repository => repository.Name));
        // Skipped entries end up marked WasShown too, not only the returned ones.
        Assert.All(prioritized, repository => Assert.True(repository.WasShown));
    }

    [Fact]
    public async Task Client_errors_carry_the_host_s_answer()
    {
        // A fresh GUID names no repository. The client raises AzureDevOpsClientException and keeps
        // the HttpRequestException, with its 404 status, as the inner exception.
        var error = await Assert.ThrowsAsync<AzureDevOpsClientException>(() => Client().GetRepository(Guid.NewGuid().ToString()));

        Assert.Equal(HttpStatusCode.NotFound, Assert.IsType<HttpRequestException>(error.InnerException).StatusCode);
    }

    /// <summary>
    /// Each body breaks one thing: a missing service name, an unknown token, a filter naming no
    /// project, or an unknown repository id. The expected text is matched as a substring of the raw
    /// body, whatever the status.
    /// </summary>
    [Theory]
    [InlineData("strategy/test-connection/AzureDevOps", """{"storageId":"storage-azure-devops"}""", "Could not retrieve Service name")]
    [InlineData("strategy/workspaces/AzureDevOps", """{"credentials":{"CredentialsType":1,"Organization":"example","Secret":{"AccessToken":"token-unknown"}}}""",
        """result":"Failure","responseMessage":"Unexpected error occurred when enumerating Azure DevOps projects""")]
    [InlineData("strategy/content/AzureDevOps", """{"storageId":"storage-azure-devops","event":{"pagination":{"pageSize":1,"contentFilter":"nobody"}}}""",
        """result":"Error","responseMessage":"Unexpected error occurred when enumerating Azure DevOps repositories""")]
    [InlineData("strategy/references/AzureDevOps", """{"storageId":"storage-azure-devops","event":{"repositoryId":"{unknown}"}}""",
        """result":"Error","responseMessage":"Unexpected error occurred when enumerating Azure DevOps branches""")]
    [InlineData("discovery/AzureDevOps", """{"storageId":"storage-azure-devops","scan":{"id":"s","repositoryId":"{unknown}","repositoryReference":"main"}}""",
        "Archive discovery failed with result: Error")]
    public async Task Strategies_report_what_the_host_refuses(string route, string body, string answer)
    {
        // Builds an id in the repository-id format of the first project, but with a GUID the
        // server cannot know, and puts it in place of the {unknown} placeholder. Post isn't used
        // because these answers need not be successful.
        var unknown = MetadataHelper.GenerateRepositoryId("azure-devops-examplealice", Guid.NewGuid().ToString());
        var response = await vcs.Platform.PostAsync(route, new StringContent(body.Replace("{unknown}", unknown), System.Text.Encoding.UTF8, "application/json"));

        Assert.Contains(answer, await response.Content.ReadAsStringAsync());
    }

    [Fact]
    public void UrlBuilder_escapes_names_and_carries_no_state_between_calls()
    {
        // URLs are relative to the fixture's server, which the fixture stores in AZURE_DEVOPS_URL
        // (restored below).
        var builder = new AzureDevOpsUrlBuilder("org");
        var repositories = $"{vcs.VcsUrl}/org/_apis/git/repositories";

        Assert.Equal($"{vcs.VcsUrl}/org/My%20Project/_apis/git/repositories?api-version=7.1", builder.WithProjectName("My Project").BuildRepositoriesUrl());
        // The builder that was just given a project name now builds the plain organization URL, so
        // the With* settings carry over to no later build.
        Assert.Equal($"{repositories}?api-version=7.1", builder.BuildRepositoriesUrl());
        // The branch is escaped as a single query value (feature/x becomes feature%2Fx), while the
        // path parameter stays a bare slash.
        Assert.Equal(
            $"{repositories}/r1/items?path=/&versionDescriptor.version=feature%2Fx&versionDescriptor.versionType=branch&$format=zip&download=true&api-version=7.1",
            builder.WithRepository("r1").WithBranch("feature/x").BuildRepositoryDownloadLink(ArchiveType.Zip));
        Assert.Equal("r1_main.zip", AzureDevOpsClientHelper.GenerateFilename("r1", "main", ArchiveType.Zip));
        // With the variable cleared, the builder falls back to the public Azure DevOps host. The
        // finally puts the fixture's URL back so later tests still reach the local server.
        Environment.SetEnvironmentVariable("AZURE_DEVOPS_URL", null);
        try
        {
            Assert.Equal("https://dev.azure.com/org/_apis/projects?api-version=7.1", new AzureDevOpsUrlBuilder("org").BuildProjectsUrl());
        }
        finally
        {
            Environment.SetEnvironmentVariable("AZURE_DEVOPS_URL", vcs.VcsUrl);
        }
    }

    /// <summary>
    /// Credentials of type 1 with the organization and an access token, for routes that take
    /// credentials instead of a storage id.
    /// </summary>
    private static object Credentials(string token) => new { CredentialsType = 1, Organization = "example", Secret = new { AccessToken = token } };

    /// <summary>
    /// Platform repository id: a prefix of service, organization and project joined with the
    /// store's repository GUID by MetadataHelper. The null-forgiving access throws if the store
    /// lacks the repository.
    /// </summary>
    private string RepositoryId(string project, string name) =>
        MetadataHelper.GenerateRepositoryId("azure-devops-example" + project, vcs.Store.Find(project, name)!.Guid.ToString());

    /// <summary>
    /// Client from the registered factory using the known token, so it talks to the fixture's host.
    /// </summary>
    private IAzureDevOpsClient Client() => vcs.Services.GetRequiredService<IAzureDevOpsClientFactory>()
        .CreateClient(new AzureDevOpsCredentialsMessage(CredentialsType.PersonalToken, "example", new AzureDevOpsSecret("token-alice")));

    /// <summary>
    /// Prioritized entry carrying only the repository GUID. WasShown starts unset and is changed by
    /// the code under test.
    /// </summary>
    private PrioritizedRepositories Prioritized(string project, string name) => new() { RepositoryId = vcs.Store.Find(project, name)!.Guid.ToString() };

    private async Task<JsonObject> Post(string route, object body)
    {
        var response = await vcs.Platform.PostAsJsonAsync(route, body);
        // The response body is the assertion message, so a failing route shows its own error.
        Assert.True(response.IsSuccessStatusCode, await response.Content.ReadAsStringAsync());
        return (await response.Content.ReadFromJsonAsync<JsonObject>())!;
    }

    private async Task<JsonObject> Content(object @event)
    {
        var response = await Post("strategy/content/AzureDevOps", new { storageId = Storage, @event });
        Assert.Equal("Success", (string?)response["result"]);
        return response["content"]!.AsObject();
    }

    private static IEnumerable<string?> Names(JsonObject content) => content["Repositories"]!.AsArray().Select(repository => (string?)repository!["Name"]);

    /// <summary>
    /// Counts AuditLog events in the platform outbox. The outbox keeps earlier events, so tests
    /// compare counts taken before and after.
    /// </summary>
    private async Task<int> Audits() =>
        (await vcs.Platform.GetFromJsonAsync<JsonArray>("outbox"))!.Count(entry => (string?)entry!["event"] == "AuditLog");
}
