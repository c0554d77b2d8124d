/*
 * Drives the service's GitHub jobs end to end. Requests go through the fixture's Platform client
 * or its Bus onto the service's routes, which call the fixture's VCS server. The answers are
 * checked against the fixture's Store of repositories, its outbox files and git itself. One
 * VcsFixture serves every test, so repositories, pull requests, outbox events and the
 * GITHUB_GRAPHQL_URL and CROSS_DOMAIN_COPY_ENTIRE_GIT_COMMIT_HISTORY environment variables are
 * shared state: tests that change them put them back, or measure before and after. The last tests
 * call the keyed strategies and the GraphQL query helper directly, without HTTP.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using jalridex.mdss.eventbus.common;
using Jalridex.Mddso.SourceCode.Helpers.GitHub;
using Jalridex.Mddso.SourceCode.Models.GitHub;
using Jalridex.Mddso.SourceCode.Models.GitLab;
using Mddso.Common.Events;
using Mddso.Common.Events.Discovery;
using Mddso.Common.Helpers;
using Mddso.Common.Mediator.Integrations.Discovery.EnumerateReferences;
using Mddso.Common.Models;
using Mddso.Common.Services.Interfaces.ServiceSpecific.Strategies;
using Microsoft.Extensions.DependencyInjection;
using Octokit.GraphQL;

namespace Jalridex.Mddso.SourceCode.Tests;

/// <summary>
/// Every GitHub job from the platform stand-in's routes against the VcsServer's GitHub routes, with
/// the example data's storages storage-github (alice's token) and storage-github-app (a GitHub App).
/// </summary>
public class GitHubTests(VcsFixture vcs) : IClassFixture<VcsFixture>
{
    [Theory]
    [InlineData("storage-github", null, "Success")]
    [InlineData("storage-github-app", null, "Success")]
    [InlineData(null, "token-unknown", "Failure")]
    [InlineData(null, "token-alice", "Error", false)] // no host at the domain: no verdict on the token
    public async Task Test_connection_succeeds_for_a_token_and_an_app_and_fails_for_an_unknown_token(string? storageId, string? token, string result, bool live = true)
    {
        // A storage id is sent alone, so the service loads the stored credentials; otherwise
        // inline token credentials are sent. Failure means the host refused the token, and Error
        // means no answer came back.
        var response = await Post("strategy/test-connection/GitHub", storageId is null ? new { credentials = Token(token!, live) } : new { storageId });

        Assert.Equal(result, (string?)response["result"]);
    }

    [Fact]
    public async Task Workspaces_are_none()
    {
        var response = await Post("strategy/workspaces/GitHub", new { storageId = "storage-github" });

        // The answer is Success with an empty resources array, because GitHub storages list no
        // workspaces.
        Assert.Equal(("Success", 0), ((string?)response["result"], response["resources"]!.AsArray().Count));
    }

    [Theory]
    [InlineData("storage-github", "github-alice")]
    [InlineData("storage-github-app", "github-app")]
    public async Task Storage_content_without_pagination_lists_every_repository_of_users_and_organizations(string storageId, string storageName)
    {
        // An empty event carries no pagination, so every repository comes back in one answer and
        // Pagination is null.
        var content = await Content(storageId, new { });

        Assert.Equal(["alice/one", "alice/two", "team/three"], Names(content));
        // Organization is set only for the repository owned by an organization.
        Assert.Equal([null, null, "team"], content["Repositories"]!.AsArray().Select(r => (string?)r!["Organization"]));
        // The id combines the storage name with the host's numeric repository id from the Store,
        // not with owner/name.
        Assert.Equal(MetadataHelper.GenerateRepositoryId(storageName, vcs.Store.Find("team", "three")!.Id.ToString()),
            (string?)content["Repositories"]![2]!["Id"]);
        Assert.Null(content["Pagination"]);
    }

    [Fact]
    public async Task Storage_content_of_an_enterprise_domain_is_asked_of_its_graphql_endpoint_not_the_public_one()
    {
        // GITHUB_GRAPHQL_URL points at a host that never answers, yet the listing succeeds. For a
        // storage whose domain is not the public one, the endpoint therefore comes from that
        // domain.
        Environment.SetEnvironmentVariable("GITHUB_GRAPHQL_URL", LoopbackHost.DeadUrl() + "/graphql");
        try
        {
            Assert.Equal(["alice/one", "alice/two", "team/three"], Names(await Content("storage-github", new { })));
        }
        finally
        {
            // The variable is process-wide, and the other tests rely on it pointing at the
            // fixture's endpoint, so it is restored even when the assertion fails.
            Environment.SetEnvironmentVariable("GITHUB_GRAPHQL_URL", vcs.VcsUrl + "/api/graphql");
        }
    }

    [Fact]
    public async Task Storage_content_pages_follow_the_cursor_to_the_last_page()
    {
        var first = await Content("storage-github", new { pagination = new { pageSize = 2 } });
        // The Pagination object of the first answer is posted back unchanged as the next request's
        // pagination.
        var next = await Content("storage-github", new { pagination = first["Pagination"] });

        Assert.Equal(["alice/one", "alice/two"], Names(first));
        Assert.Equal(["team/three"], Names(next));
        // A null Pagination marks the last page.
        Assert.Null(next["Pagination"]);
    }

    [Fact]
    public async Task Storage_content_search_fills_the_page_with_matching_names_only()
    {
        // Search ignores case: "T" matches alice/two and team/three but not alice/one. It applies
        // before paging, so each page of size 1 holds one match.
        var first = await Content("storage-github", new { search = "T", pagination = new { pageSize = 1 } });
        var next = await Content("storage-github", new { search = "T", pagination = first["Pagination"] });
        var none = await Content("storage-github", new { search = "zzz", pagination = new { pageSize = 1 } });

        Assert.Equal(["alice/two"], Names(first));
        Assert.Equal(["team/three"], Names(next));
        Assert.Null(next["Pagination"]);
        Assert.Empty(Names(none));
    }

    [Fact]
    public async Task Prioritized_repositories_come_first_are_not_listed_again_and_a_page_of_all_of_them_is_the_last()
    {
        var three = vcs.Store.Find("team", "three")!.Id.ToString();
        // Only team/three is prioritized, and it is not yet shown.
        object[] prioritized = [new { repositoryId = three, wasShown = false }];

        // The prioritized repository fills the page first, and the ordinary listing completes it.
        var first = await Content("storage-github", new { pagination = new { pageSize = 2 }, prioritizedRepositories = prioritized });
        // The PrioritizedRepositories returned with the first page, now marking team/three as
        // shown, go back with the cursor. That keeps team/three out of the next page.
        var next = await Content("storage-github", new { pagination = first["Pagination"], prioritizedRepositories = first["PrioritizedRepositories"] });
        var onlyPrioritized = await Content("storage-github", new { pagination = new { pageSize = 1 }, prioritizedRepositories = prioritized });
        var withoutPageSize = await Content("storage-github", new { pagination = new { page = 1 }, prioritizedRepositories = prioritized });
        var all = await Content("storage-github", new
        {
            pagination = new { pageSize = 3 },
            prioritizedRepositories = vcs.Store.Repositories().Select(r => new { repositoryId = r.Id.ToString(), wasShown = false })
        });

        Assert.Equal(["team/three", "alice/one"], Names(first));
        Assert.Equal(["alice/two"], Names(next));
        Assert.Null(next["Pagination"]);
        // A page filled by the prioritized repository alone still carries a Pagination, because
        // the other repositories are yet to come.
        Assert.Equal(["team/three"], Names(onlyPrioritized));
        Assert.NotNull(onlyPrioritized["Pagination"]);
        // A pagination with a page but no page size returns only the prioritized repository.
        Assert.Equal(["team/three"], Names(withoutPageSize));
        // When every repository is prioritized, the page holding all three is the last.
        Assert.Equal(3, Names(all).Count);
        Assert.Null(all["Pagination"]);
    }

    /// <summary>
    /// Rows are search, page size, page, expected branches and total. team/three has develop and
    /// main, listed in that order. The total counts search matches before paging: page 2 of size 1
    /// gives only main, yet the total stays 2. "DEV" matches develop regardless of case.
    /// </summary>
    public static TheoryData<string?, int?, int?, string[], uint> BranchCases => new()
    {
        { null, null, null, ["develop", "main"], 2 },
        { "DEV", null, null, ["develop"], 1 },
        { "zzz", null, null, [], 0 },
        { null, 1, 2, ["main"], 2 },
    };

    [Theory]
    [MemberData(nameof(BranchCases))]
    public async Task References_are_the_branches_searched_and_paged_with_the_default_branch(string? search, int? pageSize, int? page,
        string[] references, uint total)
    {
        var response = await Post("strategy/references/GitHub", new
        {
            storageId = "storage-github",
            @event = new { repositoryId = RepositoryId("team", "three"), search, pagination = pageSize is null ? null : new { pageSize, page } }
        });

        Assert.Equal("Success", (string?)response["result"]);
        Assert.Equal(references, response["references"]!.AsArray().Select(r => (string)r!));
        // The default reference is main in every row, even when the search or the page leaves it
        // out.
        Assert.Equal((total, "main"), ((uint)response["totalReferences"]!, (string?)response["defaultReference"]));
    }

    [Fact]
    public async Task Discovery_finds_each_file_of_the_branch_with_a_download_of_its_bytes()
    {
        var repository = vcs.Store.Find("team", "three")!;
        var discovery = await Discover("develop");
        // The expected files are the blob entries of the develop tree, in the Store's order; tree
        // entries are not discovered.
        var files = (await vcs.Store.Tree(repository, "develop"))!.Where(e => e.Type == "blob").ToList();

        Assert.Equal("Success", (string?)discovery["state"]);
        var objects = discovery["discoveredObjects"]!.AsArray();
        // Paths and hashes must match in order, and the hash is the blob's git SHA.
        Assert.Equal(files.Select(f => (f.Path, f.Sha)), objects.Select(o => ((string)o!["objectInformation"]!["path"]!, (string)o["objectInformation"]!["hash"]!)));
        using var http = new HttpClient();
        // Each download endpoint is fetched with no Authorization header and must return the
        // file's exact bytes.
        foreach (var o in objects)
        {
            var bytes = await http.GetByteArrayAsync((string)o!["downloadObjectInformation"]!["downloadEndpoint"]!);
            Assert.Equal(await vcs.Store.File(repository, "develop", (string)o["objectInformation"]!["path"]!), bytes);
        }
    }

    [Theory]
    [InlineData("no-such-branch", "Success")] // the host's 404 is taken for an empty repository: nothing found
    [InlineData("", "Failed")]
    public async Task Discovery_of_a_reference_the_repository_lacks_finds_nothing(string reference, string state)
    {
        // An empty reference fails outright, while a branch the host does not know ends in Success
        // with nothing found.
        var discovery = await Discover(reference);

        Assert.Equal(state, (string?)discovery["state"]);
        // A failed answer may carry no discoveredObjects at all, so a missing array counts as
        // empty.
        Assert.Empty(discovery["discoveredObjects"]?.AsArray() ?? []);
    }

    [Fact]
    public async Task Retry_over_the_bus_gives_new_download_information_that_fetches_the_file()
    {
        var repository = vcs.Store.Find("alice", "one")!;
        // The request arrives over the bus for the GitHub App storage. The object metadata is a
        // JSON string holding the path and the repository's numeric id but no reference, and the
        // downloaded bytes are compared with the file on main.
        var response = await vcs.Bus("RequestDownloadObjectInformation", "GitHub", new
        {
            protocolType = "GitHub",
            storageMessage = new { id = "storage-github-app", name = "github-app", accountId = "account-github-app", storageType = new { protocolType = "GitHub" } },
            objectStorageMetadata = JsonSerializer.Serialize(new { Path = "src/lib/util.js", RepositoryId = repository.Id, StorageProtocolType = 100 }),
            objectPath = "src/lib/util.js",
            objectSize = 1
        });
        var information = (await response.Content.ReadFromJsonAsync<JsonNode>())!;

        Assert.Equal("Success", (string?)information["result"]);
        var download = information["downloadObjectInformation"]!;
        // Unlike the discovery downloads, this endpoint is called with the Authorization header
        // the answer supplies.
        using var request = new HttpRequestMessage(HttpMethod.Get, (string)download["downloadEndpoint"]!);
        request.Headers.Add("Authorization", (string)download["headers"]!["Authorization"]!);
        using var http = new HttpClient();
        var bytes = await (await http.SendAsync(request)).Content.ReadAsByteArrayAsync();
        Assert.Equal(await vcs.Store.File(repository, "main", "src/lib/util.js"), bytes);
        // The length given in the answer must equal the number of bytes downloaded.
        Assert.Equal(bytes.Length, (int)download["length"]!);
    }

    [Theory]
    [InlineData("workflow-soft-delete-blocked", true)]
    [InlineData("workflow-off", false)]
    public async Task Soft_delete_removes_the_blocked_file_in_a_commit_and_keeps_the_allowed_one(string workflowId, bool deletes)
    {
        var repository = vcs.Store.Find("alice", "two")!;
        // The head commit and the count of audit lines are read first, because other tests share
        // this repository and the outbox. events.jsonl may not exist yet, which counts as 0 lines.
        var before = (await vcs.Store.LastCommit(repository, "develop"))!;
        var events = Path.Combine(vcs.Outbox, "events.jsonl");
        var audited = System.IO.File.Exists(events) ? System.IO.File.ReadAllLines(events).Length : 0;

        var response = await vcs.Bus("RequestDeleteFilesRemediation", "GitHub", new
        {
            scan = new
            {
                id = "scan-github",
                storageId = "storage-github",
                scanExtProps = new { workflowId, protocolType = "GitHub", repositoryId = RepositoryId("alice", "two"), repositoryReference = "develop" }
            }
        });

        Assert.True(response.IsSuccessStatusCode);
        var after = (await vcs.Store.LastCommit(repository, "develop"))!;
        // src/app.js is allowed, so it survives under either workflow.
        Assert.NotNull(await vcs.Store.File(repository, "develop", "src/app.js"));
        if (!deletes)
        {
            // With the workflow off nothing changes: the head commit is the same and no audit line
            // is added.
            Assert.Equal((before.Sha, audited), (after.Sha, System.IO.File.Exists(events) ? System.IO.File.ReadAllLines(events).Length : 0));
            return;
        }

        // The removal is a single commit with the fixture's message, and its only parent is the
        // old head.
        Assert.Equal((VcsFixture.SoftDeleteCommitMessage, before.Sha), (after.Message, after.Parents.Single()));
        Assert.Null(await vcs.Store.File(repository, "develop", "docs/guide/intro.md"));
        // Exactly one audit line is appended, and it names the deleted file.
        Assert.Equal(audited + 1, System.IO.File.ReadAllLines(events).Length);
        Assert.Contains("intro.md was soft deleted", System.IO.File.ReadAllLines(events).Last());
    }

    [Theory]
    [InlineData(false, 1)]
    [InlineData(true, 2)]
    public async Task Send_bundles_the_reference_with_its_last_commit_or_its_whole_history(bool wholeHistory, int commits)
    {
        // A fresh id per run lets the event line be matched to this transfer alone among lines
        // other tests leave behind.
        var transmissionId = Guid.NewGuid().ToString("N");

        var info = await Send("develop", transmissionId, wholeHistory);

        var bundle = Path.Combine(vcs.Outbox, (string)info["fileName"]!);
        var size = new System.IO.FileInfo(bundle).Length;
        // chunkSize is 300, so the chunk count is the size divided by 300, rounded up. For
        // example, a 601-byte bundle gives (601+299)/300 = 3.
        Assert.Equal((size, (size + 299) / 300, "one", "develop"),
            (long.Parse((string)info["fileSize"]!), long.Parse((string)info["chunkCount"]!),
                (string?)info["repositoryBundleAdditionalInfo"]!["repositoryName"], (string?)info["repositoryBundleAdditionalInfo"]!["reference"]));
        // The bundle is checked by git in a throwaway bare repository, which is deleted
        // afterwards.
        var check = Directory.CreateTempSubdirectory("bundle-check").FullName;
        try
        {
            VcsFixture.Git(check, "init", "--quiet", "--bare");
            VcsFixture.Git(check, "bundle", "verify", "--quiet", bundle);
            // Unbundling prints one ref line: develop at the commit the Store resolves for it.
            Assert.Equal($"{await vcs.Store.ResolveCommit(vcs.Store.Find("alice", "one")!, "develop")} refs/heads/develop", VcsFixture.Git(check, "bundle", "unbundle", bundle));
            // Counting commit objects tells the modes apart: the last commit alone gives 1, and
            // the whole history of develop gives 2.
            Assert.Equal(commits, VcsFixture.Git(check, "cat-file", "--batch-all-objects", "--batch-check=%(objecttype)").Split('\n').Count(t => t == "commit"));
        }
        finally
        {
            Directory.Delete(check, recursive: true);
        }

        // The transfer also writes a CrossDomainLogOngoing event that carries the transmission id.
        Assert.Contains(System.IO.File.ReadAllLines(Path.Combine(vcs.Outbox, "events.jsonl")),
            line => line.Contains("CrossDomainLogOngoing") && line.Contains(transmissionId));
    }

    /// <summary>
    /// The bundle holds the last commit of a new branch, which is then set back to the commit's
    /// parent, as on a target that received the earlier transfer and not this commit.
    /// </summary>
    [Fact]
    public async Task Import_of_the_last_commit_pushes_a_new_branch_with_a_pull_request_or_moves_the_reference()
    {
        var one = vcs.Store.Find("alice", "one")!;
        // The fixture creates a branch with one new commit in the repository's git directory and
        // returns both names.
        var (branch, commit) = VcsFixture.BranchWithNewCommit(one.GitDirectory);
        // Only the branch's last commit is bundled.
        var info = await Send(branch, "import", wholeHistory: false);
        VcsFixture.Git(one.GitDirectory, "branch", "--force", branch, "develop");

        // With Branch, the import pushes the commit to a new branch and opens a pull request into
        // the reference.
        await Import("one", branch, "Branch", (string)info["fileName"]!);

        using var http = new HttpClient();
        http.DefaultRequestHeaders.Add("Authorization", "token token-alice");
        // Single requires this to be the only pull request on the repository.
        var pull = (await http.GetFromJsonAsync<JsonArray>($"{vcs.VcsUrl}/api/v3/repos/alice/one/pulls"))!.Single()!;
        Assert.Equal((branch, "Cross-domain transfer: " + branch), ((string?)pull["base"]!["ref"], (string?)pull["title"]));
        var head = (string)pull["head"]!["ref"]!;
        // The head branch is the reference name, a dash and a suffix, and it points at the
        // imported commit.
        Assert.StartsWith(branch + "-", head);
        Assert.Equal(commit, await vcs.Store.ResolveCommit(one, head));

        // With OriginalBranch, the same bundle moves the reference itself onto the commit.
        await Import("one", branch, "OriginalBranch", (string)info["fileName"]!);

        Assert.Equal(commit, await vcs.Store.ResolveCommit(one, branch));
    }

    [Fact]
    public async Task Strategies_fail_on_other_credentials_and_answer_errors_of_the_host()
    {
        // These GitLab credentials point at a closed port, and every GitHub strategy must refuse
        // them with Failure.
        var other = new GitLabPersonalTokenCredentialsMessage("http://127.0.0.1:1", new GitLabPersonalTokenSecret("t"));
        var services = vcs.Services;
        var references = services.GetRequiredKeyedService<IEnumerateReferencesStrategy>(ProtocolType.GitHub);
        var content = services.GetRequiredKeyedService<IEnumerateStorageContentStrategy>(ProtocolType.GitHub);
        var testConnection = services.GetRequiredKeyedService<ITestConnectionStrategy>(ProtocolType.GitHub);
        // The id is built from storage s and native id 1, which the host is expected not to know.
        var unknownRepository = new EnumerateRepositositoryReferencesQueryRequest
        {
            EnumerateRepositoryReferencesEvent = new EnumerateRepositoryReferencesEvent { RepositoryId = MetadataHelper.GenerateRepositoryId("s", "1") }
        };
        var storage = new StorageMessage { Id = "s", Name = "s" };

        Assert.Equal(RpcResponse.ResultType.Failure, (await references.EnumerateReferences(unknownRepository, other, CancellationToken.None)).Result);
        Assert.Equal(RpcResponse.ResultType.Failure, (await content.EnumerateStorageContent(storage, new EnumerateStorageContentEvent(), other)).Result);
        Assert.Equal(RpcResponse.ResultType.Failure, (await testConnection.TestConnection(new TestConnectionCommandRequest { Credentials = other }, CancellationToken.None)).Result);
        var tokenCredentials = new GitHubPersonalTokenCredentialsMessage(vcs.VcsUrl, new GitHubPersonalTokenSecret("token-alice"));
        var unknownToken = new GitHubPersonalTokenCredentialsMessage(vcs.VcsUrl, new GitHubPersonalTokenSecret("token-unknown"));
        // With GitHub credentials, an error from the host, whether an unknown repository or an
        // unknown token, comes back as Error rather than Failure.
        Assert.Equal(RpcResponse.ResultType.Error, (await references.EnumerateReferences(unknownRepository, tokenCredentials, CancellationToken.None)).Result);
        Assert.Equal(RpcResponse.ResultType.Error, (await content.EnumerateStorageContent(storage, new EnumerateStorageContentEvent(), unknownToken)).Result);
    }

    [Fact]
    public async Task Repositories_query_asks_for_every_affiliation_and_maps_the_answer()
    {
        // A fixed GraphQL answer. The first node sets every field, the second has a null default
        // branch and licence, and both have a null pushedAt.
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

        // The query asks for two items after cursor c1, with owner affiliations OWNER,
        // COLLABORATOR and ORGANIZATION_MEMBER.
        Assert.Contains("""viewer{repositories(first:2,after:"c1",ownerAffiliations:[OWNER,COLLABORATOR,ORGANIZATION_MEMBER])""", connection.Query);
        // ownerAffiliations is removed before the check, so this shows no separate affiliations
        // argument is sent.
        Assert.DoesNotContain("affiliations:", connection.Query.Replace("ownerAffiliations:", ""));
        Assert.Equal((true, "c2", 7), (page.HasNextPage, page.EndCursor, page.TotalRepositories));
        // The first node is mapped field by field; pushedAt, null in the answer, stays at its
        // default.
        Assert.Equal(new OctokitRepository
        {
            Id = 1234567890, Name = "r", IsPrivate = true, DefaultBranch = "main", NameWithOwner = "org/r", LicenseName = "MIT",
            Owner = "org", IsInOrganization = true, CreatedAt = new DateTimeOffset(2020, 1, 1, 0, 0, 0, TimeSpan.Zero),
            UpdatedAt = new DateTimeOffset(2021, 1, 1, 0, 0, 0, TimeSpan.Zero)
        }, page.Repositories[0]);
        // A null default branch and a null licence both come back as "Unknown".
        Assert.Equal(("Unknown", "Unknown"), (page.Repositories[1].DefaultBranch, page.Repositories[1].LicenseName));
        // Without a cursor, the query has no after argument.
        await connection.Run(new GitHubQueryHelper().GetRepositoriesQuery(1));
        Assert.DoesNotContain("after:", connection.Query);
    }

    /// <summary>
    /// Builds GitHub token credentials in the shape the deserializer reads, with CredentialsType 0.
    /// With live false, the domain is LoopbackHost.DeadUrl, where no host answers.
    /// </summary>
    private JsonNode Token(string token, bool live = true) =>
        new JsonObject { ["CredentialsType"] = 0, ["Domain"] = live ? vcs.VcsUrl : LoopbackHost.DeadUrl(), ["Secret"] = new JsonObject { ["AccessToken"] = token } };

    /// <summary>
    /// Ids always use the storage name github-alice, whichever storage the request names.
    /// </summary>
    private string RepositoryId(string owner, string name) => MetadataHelper.GenerateRepositoryId("github-alice", vcs.Store.Find(owner, name)!.Id.ToString());

    private async Task<JsonNode> Post(string route, object body)
    {
        var response = await vcs.Platform.PostAsJsonAsync(route, body);
        // The response body becomes the assertion message, so a failing route shows the service's
        // own answer.
        Assert.True(response.IsSuccessStatusCode, await response.Content.ReadAsStringAsync());
        return (await response.Content.ReadFromJsonAsync<JsonNode>())!;
    }

    private async Task<JsonNode> Content(string storageId, object enumerate)
    {
        // Every content request must succeed. The content node holds Repositories, Pagination and
        // PrioritizedRepositories.
        var response = await Post("strategy/content/GitHub", new { storageId, @event = enumerate });
        Assert.Equal("Success", (string?)response["result"]);
        return response["content"]!;
    }

    private async Task<JsonNode> Send(string reference, string transmissionId, bool wholeHistory)
    {
        // The variable is process-wide. Null removes it, which leaves last-commit bundles as the
        // default, and the finally block clears it even when the post fails.
        Environment.SetEnvironmentVariable("CROSS_DOMAIN_COPY_ENTIRE_GIT_COMMIT_HISTORY", wholeHistory ? "true" : null);
        try
        {
            // The answer describes the bundle written to the outbox: file name, size, chunk count,
            // repository name and reference.
            return await Post("transfer/file", new
            {
                protocolType = "GitHub", repositoryId = RepositoryId("alice", "one"), reference, transmissionId, credentials = Token("token-alice"), chunkSize = 300
            });
        }
        finally
        {
            Environment.SetEnvironmentVariable("CROSS_DOMAIN_COPY_ENTIRE_GIT_COMMIT_HISTORY", null);
        }
    }

    private async Task Import(string repositoryName, string reference, string pushBehaviour, string bundlePath)
    {
        // The import reads the bundle at bundlePath and pushes into the named repository through
        // the storage given in highsideConfig, as pushBehaviour directs.
        var response = await vcs.Platform.PostAsJsonAsync("transfer/import", new
        {
            @event = new { protocolType = "GitHub", repositoryName, reference, transmissionId = "import" },
            highsideConfig = new { storageId = "storage-github" },
            globalConfig = new { pushBehaviour },
            bundlePath
        });
        Assert.True(response.IsSuccessStatusCode, await response.Content.ReadAsStringAsync());
    }

    /// <summary>
    /// FullName is owner/name, the form every expected list uses.
    /// </summary>
    private static List<string> Names(JsonNode content) => content["Repositories"]!.AsArray().Select(r => (string)r!["FullName"]!).ToList();

    /// <summary>
    /// Discovery always scans team/three at the given reference.
    /// </summary>
    private Task<JsonNode> Discover(string reference) =>
        Post("discovery/GitHub", new { storageId = "storage-github", scan = new { id = "scan", repositoryId = RepositoryId("team", "three"), repositoryReference = reference } });

    /// <summary>Answers GraphQL queries with a fixed JSON text and keeps the last query sent.</summary>
    private sealed class AnsweringConnection(string answer) : IConnection
    {
        public string Query { get; private set; } = string.Empty;

        /// <summary>
        /// The GraphQL request is a JSON body, and only its query text is kept. The same fixed
        /// answer is returned whatever was asked.
        /// </summary>
        public Task<string> Run(string query, CancellationToken cancellationToken = default)
        {
            Query = JsonDocument.Parse(query).RootElement.GetProperty("query").GetString()!;
            return Task.FromResult(answer);
        }
    }
}
