/*
 * Drives the GitLab jobs end to end. Each test posts JSON to a platform route through
 * vcs.Platform, which works against the fixture's Git host. It then checks the JSON reply, the
 * bare repositories under vcs.Data, or the events read back from the platform's outbox. Repository
 * ids are built in two steps: NativeId turns a full name into the host's project id, and
 * RepositoryId wraps that for the "gitlab-alice" storage. Discovery strategy and commit-history
 * choices travel through process environment variables. Discover, Send and the soft-delete test
 * set these before a call and clear them in finally, so no later test inherits them.
 */
using System.Formats.Tar;
using System.IO.Compression;
using System.Net;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Jalridex.Mddso.SourceCode.Helpers.GitLab;
using Mddso.Common.Helpers;
using Microsoft.Extensions.DependencyInjection;
using Vcs;

namespace Jalridex.Mddso.SourceCode.Tests;

/// <summary>
/// GitLab's jobs from the platform's routes against the VcsServer's /api/v4 (storage-gitlab: alice's token).
/// </summary>
public class GitLabTests(VcsFixture vcs) : IClassFixture<VcsFixture>
{
    /// <summary>
    /// The host's project id, derived from the full path by the store. Tests can name a project as
    /// "alice/one" and still send the numeric id the routes expect.
    /// </summary>
    private static string NativeId(string fullName) => RepositoryStore.StableId(fullName).ToString();

    /// <summary>
    /// Routes take the wrapped platform id, not the bare project id, so every repositoryId sent
    /// below goes through NativeId and then this.
    /// </summary>
    private static string RepositoryId(string nativeId) => MetadataHelper.GenerateRepositoryId("gitlab-alice", nativeId);

    [Theory]
    [InlineData("token-alice", true, "gitlab", "Success")]
    [InlineData("token-unknown", true, "gitlab", "Failure")]
    [InlineData("token-alice", false, "gitlab", "Failure")]
    [InlineData("token-alice", true, null, "Failure")]
    public async Task Test_connection_answers_for_the_token_and_host(string token, bool live, string? service, string result)
    {
        // Only the host changes between the first and third cases. LoopbackHost.DeadUrl gives an
        // address that no server answers, so the token is never checked there. A null service also
        // ends in Failure, even with a good token and host.
        var body = await Post("strategy/test-connection/GitLab", new { service, credentials = Credentials(token, live ? vcs.VcsUrl : LoopbackHost.DeadUrl()) });

        Assert.Equal(result, (string?)body["result"]);
    }

    [Fact]
    public async Task Workspaces_are_not_supported()
    {
        var body = await Post("strategy/workspaces/GitLab", new { storageId = "storage-gitlab" });

        // Comparing a tuple checks result and message in one assert, so a failure shows both
        // values.
        Assert.Equal(("Error", "GitLab does not support workspaces"), ((string?)body["result"], (string?)body["responseMessage"]));
    }

    [Theory]
    [InlineData(null, "Success", "team/three alice/one alice/two")]
    [InlineData("TW", "Success", "alice/two")]
    [InlineData("team/", "Success", "team/three")]
    [InlineData("alice/", "Failure", null)] // alice's namespace is a user's, no group
    public async Task Repositories_are_listed_by_id_searched_by_name_or_group(string? search, string result, string? names)
    {
        // A null search lists every project. "TW" matches alice/two without regard to case. A
        // trailing slash searches by group: "team/" finds team/three, while "alice/" is a user
        // namespace and gives Failure with no Repositories, so Names returns null.
        var body = await Post("strategy/content/GitLab", new { storageId = "storage-gitlab", @event = new { search } });

        Assert.Equal(result, (string?)body["result"]);
        Assert.Equal(names, Names(body));
    }

    [Fact]
    public async Task Repositories_are_paged_after_the_prioritized_ones_and_each_shown_once()
    {
        // The data file's scanned repository of storage-gitlab, alice/one, comes first.
        var first = await Post("strategy/content/GitLab", new { storageId = "storage-gitlab", @event = new { pagination = new { page = 1, pageSize = 2 } } });
        // The page of size 2 holds the prioritized alice/one and then one paged project. The
        // cursor is the native id of the last paged project, team/three, not of the prioritized
        // one.
        var content = first["content"]!;
        Assert.Equal("alice/one team/three", Names(first));
        Assert.Equal(NativeId("team/three"), (string?)content["Pagination"]!["Cursor"]);

        // Echoing Pagination and PrioritizedRepositories from the first reply lets the route go on
        // after the cursor without repeating alice/one. alice/two is the last project, so the
        // reply carries no further Pagination.
        var second = await Post("strategy/content/GitLab", new
        {
            storageId = "storage-gitlab",
            @event = new { pagination = content["Pagination"], prioritizedRepositories = content["PrioritizedRepositories"] }
        });

        Assert.Equal("alice/two", Names(second));
        Assert.Null(second["content"]!["Pagination"]);
        // Without a page size the page holds the prioritized ones alone.
        Assert.Equal("alice/one", Names(await Post("strategy/content/GitLab", new { storageId = "storage-gitlab", @event = new { pagination = new { page = 1 } } })));
    }

    [Theory]
    [InlineData(null, null, null, "Success", "develop main", 2u)]
    [InlineData("MAI", null, null, "Success", "main", 1u)]
    [InlineData(null, 2, 1, "Success", "main", 2u)]
    [InlineData("e", 1, 1, "Success", "develop", 1u)]
    [InlineData(null, null, null, "Error", "", 0u, "team/nothing")]
    public async Task Branches_are_listed_searched_and_paged_with_the_default(string? search, int? page, int? pageSize, string result,
        string? names, uint total, string repository = "alice/one")
    {
        // Pagination is sent only when a page is given. Search filters before counting and paging:
        // "e" with page 1 of size 1 yields develop with a total of 1, while page 2 of size 1 over
        // both branches yields main with the total still 2. An unknown project gives Error, an
        // empty array (so Join returns "") and 0.
        var body = await Post("strategy/references/GitLab", new
        {
            storageId = "storage-gitlab",
            @event = new
            {
                repositoryId = RepositoryId(NativeId(repository)), search,
                pagination = page is null ? null : new { page, pageSize }
            }
        });

        Assert.Equal(result, (string?)body["result"]);
        Assert.Equal(names, Join(body["references"], r => (string)r!));
        Assert.Equal(total, (uint)body["totalReferences"]!);
        // The default branch is reported only on success and is null on the Error case.
        Assert.Equal(result == "Success" ? "main" : null, (string?)body["defaultReference"]);
    }

    [Fact]
    public async Task Full_repository_download_publishes_the_archive_of_the_branch()
    {
        // This strategy finishes in the state "Overriden" rather than "Success". Its output is an
        // event published to the outbox, which is read next.
        var finished = await Discover("FullRepositoryDownload", new
        {
            storageId = "storage-gitlab",
            scan = new { id = "scan-archive", repositoryId = RepositoryId(NativeId("alice/one")), repositoryReference = "develop" }
        });

        Assert.Equal("Overriden", (string?)finished["state"]);
        var outbox = await vcs.Platform.GetFromJsonAsync<JsonArray>("outbox");
        // Last is used because the outbox builds up across every test sharing this class fixture,
        // and a rerun with the same scan id must pick the newest event.
        var published = outbox!.Last(e => (string?)e!["body"]!["scanId"] == "scan-archive")!["body"]!;
        // The archive name is the native project id, an underscore, the branch and ".tar.gz".
        Assert.Equal($"{NativeId("alice/one")}_develop.tar.gz", (string?)published["objectInformation"]!["name"]);
        var download = published["downloadObjectInformation"]!;
        // The event carries both the download address and the headers it needs.
        // TryAddWithoutValidation copies the header values without checking them.
        using var request = new HttpRequestMessage(HttpMethod.Get, (string?)download["downloadEndpoint"]);
        foreach (var (name, value) in download["headers"]!.AsObject())
        {
            request.Headers.TryAddWithoutValidation(name, (string?)value);
        }

        using var response = await new HttpClient().SendAsync(request);
        response.EnsureSuccessStatusCode();
        var entries = new List<string>();
        // The body is gunzipped and read as a tar, collecting only the entry names.
        await using var tar = new TarReader(new GZipStream(await response.Content.ReadAsStreamAsync(), CompressionMode.Decompress));
        while (await tar.GetNextEntryAsync() is { } entry)
        {
            entries.Add(entry.Name);
        }

        var commit = Commit("alice/one", "develop");
        // Entries sit under a root folder named from the project, the branch and the branch's head
        // commit, so the expected path is built from the real commit.
        Assert.Contains($"one-develop-{commit}/src/lib/feature.js", entries);
    }

    [Fact]
    public async Task Full_repository_download_names_the_archive_of_a_branch_with_a_slash_as_one_path_segment()
    {
        await Discover("FullRepositoryDownload", new
        {
            storageId = "storage-gitlab",
            scan = new { id = "scan-slash", repositoryId = RepositoryId(NativeId("alice/one")), repositoryReference = "feature/x" }
        });

        var outbox = await vcs.Platform.GetFromJsonAsync<JsonArray>("outbox");
        var published = outbox!.Last(e => (string?)e!["body"]!["scanId"] == "scan-slash")!["body"]!;
        // The branch's slash becomes an underscore, so "feature/x" gives "_feature_x" and the file
        // name stays one path segment.
        Assert.Equal($"{NativeId("alice/one")}_feature_x.tar.gz", (string?)published["objectInformation"]!["name"]);
    }

    [Theory]
    [InlineData("Storage", "alice/one", "1579578227_develop.zip")]
    [InlineData("Directory", "alice/one", "alice_one_develop.zip")]
    public async Task Archive_extraction_discovers_each_file_of_the_scanned_branch(string mode, string repository, string fileName)
    {
        // Directory mode names the project by its path, and its branch is the scan's, not the details'.
        var finished = await Discover("ArchiveExtraction", new
        {
            storageId = "storage-gitlab",
            discoveryMode = mode,
            directoryDetails = mode == "Directory" ? new { RepositoryId = RepositoryId(repository), Branch = "main", Path = "/" } : null,
            scan = new { id = "scan-files", repositoryId = RepositoryId(NativeId(repository)), repositoryReference = "develop" }
        });

        Assert.Equal("Success", (string?)finished["state"]);
        var objects = finished["discoveredObjects"]!.AsArray();
        var commit = Commit("alice/one", "develop");
        // The root folder is stripped and the paths are sorted ordinally, so the reply's order
        // does not matter. Only blobs are expected, with no directory entries.
        Assert.Equal(["README.md", "docs/guide/intro.md", "src/app.js", "src/lib/feature.js", "src/lib/util.js"],
            objects.Select(o => ((string)o!["objectInformation"]!["path"]!).Replace($"one-develop-{commit}/", "")).Order(StringComparer.Ordinal));
        // Every discovered object points at the same archive. Storage mode names it by native id
        // and branch; Directory mode names it by path with the slash replaced.
        Assert.All(objects, o => Assert.Equal(fileName, (string?)o!["downloadObjectInformation"]!["fileName"]));
    }

    [Theory]
    [InlineData("Storage", null, "main", "Expected a repository ID to be provided")]
    [InlineData("Directory", "alice/one", "", "Internal error: reference (branch/tag) is null!")]
    [InlineData("Directory", "", "main", "Internal error: gitLabDirectoryDetails is null!")]
    public async Task Discovery_refuses_a_scan_without_repository_or_reference(string mode, string? repository, string reference, string error)
    {
        // PostAsJsonAsync is called directly instead of Post, because Post fails the test on the
        // 500 expected here. A null repository sends no repositoryId, and "" sends an empty
        // RepositoryId in the directory details.
        var response = await vcs.Platform.PostAsJsonAsync("discovery/GitLab", new
        {
            storageId = "storage-gitlab",
            discoveryMode = mode,
            directoryDetails = mode == "Directory" ? new { RepositoryId = repository == "" ? "" : RepositoryId(repository!), Branch = "main", Path = "/" } : null,
            scan = new { id = "scan-refused", repositoryId = repository is null ? null : RepositoryId(NativeId("alice/one")), repositoryReference = reference }
        });

        Assert.Equal(HttpStatusCode.InternalServerError, response.StatusCode);
        // StartsWith is used because only the opening of the error text is fixed.
        Assert.StartsWith(error, (string?)(await response.Content.ReadFromJsonAsync<JsonObject>())!["error"]);
    }

    [Theory]
    [InlineData("ArchiveExtraction", "scan-gitlab", "main", "src/lib/util.js", "util.js")]
    [InlineData("FullRepositoryDownload", "scan-gitlab-archive", "develop", "src/lib/feature.js", "two-develop-{0}/src/lib/feature.js")]
    public async Task Soft_delete_removes_the_blocked_files_when_the_workflow_says_so(string strategy, string scan, string branch, string blocked, string audited)
    {
        // The data file's scans of alice/two: a blocked, an allowed and an unscanned file, or an
        // archive with a blocked and a clean entry.
        var repository = vcs.Store.Find("alice", "two")!;
        // The head commit, the blob paths and the outbox size are taken before any run. The
        // asserts below compare against them.
        var commit = await vcs.Store.ResolveCommit(repository, branch);
        var files = (await vcs.Store.Tree(repository, branch))!.Where(e => e.Type == "blob").Select(e => e.Path).ToList();
        var audits = (await vcs.Platform.GetFromJsonAsync<JsonArray>("outbox"))!.Count;
        Environment.SetEnvironmentVariable("GITLAB_DISCOVERY_STRATEGY", strategy);
        try
        {
            // Both workflows run in turn against the same branch. The off run must leave the head
            // where it was, checked right after it, before the soft-delete run changes anything.
            foreach (var workflow in new[] { "workflow-off", "workflow-soft-delete-blocked" })
            {
                var response = await vcs.Bus("RequestDeleteFilesRemediation", "GitLab", new
                {
                    scan = new
                    {
                        id = scan, storageId = "storage-gitlab",
                        scanExtProps = new { workflowId = workflow, protocolType = "gitlab", repositoryId = RepositoryId(NativeId("alice/two")), repositoryReference = branch }
                    }
                });
                Assert.Equal(HttpStatusCode.NoContent, response.StatusCode);
                Assert.True(workflow != "workflow-off" || commit == await vcs.Store.ResolveCommit(repository, branch));
            }
        }
        finally
        {
            Environment.SetEnvironmentVariable("GITLAB_DISCOVERY_STRATEGY", null);
        }

        // After both runs the tree equals the earlier blob list minus the blocked file, in the
        // same order.
        Assert.Equal(files.Where(f => f != blocked), (await vcs.Store.Tree(repository, branch))!.Where(e => e.Type == "blob").Select(e => e.Path));
        var last = (await vcs.Store.LastCommit(repository, branch))!;
        // A single parent equal to the recorded head proves the off run made no commit and the
        // soft-delete run made exactly one, authored as the token's user.
        Assert.Equal((VcsFixture.SoftDeleteCommitMessage, "alice", commit), (last.Message, last.AuthorName, last.Parents.Single()));
        var outbox = (await vcs.Platform.GetFromJsonAsync<JsonArray>("outbox"))!.Skip(audits).ToList();
        // Exactly one audit event was added. For the archive case the audited name holds the
        // commit folder, so the format string is filled with the recorded commit.
        Assert.Equal([string.Format(audited, commit) + " was soft deleted"], outbox.Select(e => (string?)e!["body"]!["message"]));
    }

    [Theory]
    [InlineData("false", 1)]
    [InlineData("true", 2)]
    public async Task A_project_is_sent_as_a_bundle_of_its_last_commit_or_whole_history(string history, int commits)
    {
        var info = await Send("alice/one", "develop", history, "transfer-" + history);

        var bundle = Path.Combine(vcs.Outbox, (string)info["fileName"]!);
        var size = new FileInfo(bundle).Length;
        // Send asks for 256-byte chunks, so the chunk count is the size rounded up: a 1000-byte
        // bundle gives (1000 + 255) / 256 = 4.
        Assert.Equal((size, (size + 255) / 256, "alice/one"),
            (long.Parse((string)info["fileSize"]!), long.Parse((string)info["chunkCount"]!), (string?)info["repositoryBundleAdditionalInfo"]!["repositoryName"]));
        // The bundle is checked with git in a fresh temporary repository, which is removed in
        // finally.
        var work = Directory.CreateTempSubdirectory("gitlab-bundle").FullName;
        try
        {
            VcsFixture.Git(work, "init", "--quiet");
            VcsFixture.Git(work, "bundle", "verify", "--quiet", bundle);
            // The bundle carries one head, develop, at the branch's current commit.
            Assert.Equal($"{Commit("alice/one", "develop")} refs/heads/develop", VcsFixture.Git(work, "bundle", "list-heads", bundle));
            VcsFixture.Git(work, "bundle", "unbundle", bundle);
            // After unbundling, the commit objects are counted. That gives 1 when only the last
            // commit is sent and 2 with the whole history of develop in this data.
            Assert.Equal(commits, VcsFixture.Git(work, "cat-file", "--batch-all-objects", "--batch-check=%(objecttype)").Split('\n').Count(t => t == "commit"));
        }
        finally
        {
            Directory.Delete(work, recursive: true);
        }

        var outbox = await vcs.Platform.GetFromJsonAsync<JsonArray>("outbox");
        // The transfer must also be logged under its transmission id.
        Assert.Contains(outbox!, e => (string?)e!["event"] == "CrossDomainLogOngoing" && (string?)e["body"]!["transmissionId"] == "transfer-" + history);
    }

    [Theory]
    [InlineData("OriginalBranch", "team/imported")]
    [InlineData("Branch", "team/three")]
    public async Task A_bundle_is_pushed_to_the_project_found_by_name(string behaviour, string target)
    {
        // A new empty project gets the whole history. The last commit goes to a project whose
        // branch is set back to the commit's parent, as on a target that received the earlier
        // transfer and not this commit.
        var folder = Path.Combine(vcs.Data, "repos", target + ".git");
        // "created" is true only when this test made the bare project; the `is not null` turns
        // git's output into that flag.
        var created = !Directory.Exists(folder) && VcsFixture.Git(vcs.Data, "init", "--quiet", "--bare", "-b", "main", folder) is not null;
        // Adds a new commit on a fresh branch of team/three and returns the branch name and that
        // commit.
        var (reference, commit) = VcsFixture.BranchWithNewCommit(Path.Combine(vcs.Data, "repos", "team", "three.git"));
        try
        {
            // A freshly created project receives the whole history; an existing one receives only
            // the last commit.
            var bundle = (string)(await Send("team/three", reference, created ? "true" : "false", null))["fileName"]!;
            if (!created)
            {
                // This runs after the bundle is cut. It points the target's branch at develop so
                // the bundle's single commit can apply on top of it.
                VcsFixture.Git(folder, "branch", "--force", reference, "develop");
            }

            var response = await vcs.Platform.PostAsJsonAsync("transfer/import", new
            {
                @event = new { protocolType = "GitLab", repositoryName = target, reference, transmissionId = "import" },
                highsideConfig = new { storageId = "storage-gitlab" },
                globalConfig = new { pushBehaviour = behaviour },
                bundlePath = bundle
            });

            Assert.Equal(HttpStatusCode.NoContent, response.StatusCode);
            var branch = reference;
            if (behaviour == "Branch")
            {
                // With the Branch behaviour the push goes to a new branch, and a merge request is
                // opened into the reference. The newest request is read through the host's API,
                // which authenticates with the PRIVATE-TOKEN header.
                using var client = new HttpClient { DefaultRequestHeaders = { { "PRIVATE-TOKEN", "token-alice" } } };
                var mergeRequest = (await client.GetFromJsonAsync<JsonArray>($"{vcs.VcsUrl}/api/v4/projects/{Uri.EscapeDataString(target)}/merge_requests"))!.Last()!;
                branch = (string)mergeRequest["source_branch"]!;
                Assert.Equal((reference, "Cross-domain transfer: " + reference), ((string?)mergeRequest["target_branch"], (string?)mergeRequest["title"]));
                Assert.StartsWith(reference + "-", branch);
            }

            // Whichever branch was pushed, its head must be the new commit.
            Assert.Equal(commit, Commit(target, branch));
        }
        finally
        {
            // Only a project this test created is removed, so team/three stays for other tests.
            if (created)
            {
                Directory.Delete(folder, recursive: true);
            }
        }
    }

    [Fact]
    public async Task All_projects_are_read_in_keyset_pages_each_once()
    {
        // Holding 250 ids means reading them all needs several requests at any page size below
        // 250.
        var ids = Enumerable.Range(1, 250).ToList();
        await using var host = new LoopbackHost(async context =>
        {
            var query = context.Request.QueryString;
            // The loopback host answers keyset queries: ids above id_after (0 when absent), at
            // most per_page of them. This gives an empty page once the cursor passes 250.
            var after = int.TryParse(query["id_after"], out var cursor) ? cursor : 0;
            var body = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(ids.Where(i => i > after).Take(int.Parse(query["per_page"]!)).Select(i => new { id = i })));
            await context.Response.OutputStream.WriteAsync(body);
            context.Response.Close();
        });
        var helper = vcs.Services.GetRequiredService<IGitLabPaginationHelper>();

        var projects = await helper.GetAllProjects(host.Url + "/api/v4/projects?membership=true&search=", "token-alice", CancellationToken.None);

        // Every id must come back exactly once and in order, so no page was skipped or read twice.
        Assert.Equal(ids, projects!.Select(p => (int)p.Id));
    }

    /// <summary>
    /// Resolves a branch head in the bare repository under vcs.Data, so expectations use the real
    /// commit.
    /// </summary>
    private string Commit(string repository, string branch) =>
        VcsFixture.Git(Path.Combine(vcs.Data, "repos", repository + ".git"), "rev-parse", "refs/heads/" + branch);

    /// <summary>
    /// Posts a transfer with 256-byte chunks. The history switch is read from the environment and
    /// cleared in finally.
    /// </summary>
    private async Task<JsonObject> Send(string repository, string reference, string history, string? transmissionId)
    {
        Environment.SetEnvironmentVariable("CROSS_DOMAIN_COPY_ENTIRE_GIT_COMMIT_HISTORY", history);
        try
        {
            return await Post("transfer/file", new
            {
                protocolType = "GitLab", repositoryId = RepositoryId(NativeId(repository)), reference, transmissionId, storageId = "storage-gitlab", chunkSize = 256
            });
        }
        finally
        {
            Environment.SetEnvironmentVariable("CROSS_DOMAIN_COPY_ENTIRE_GIT_COMMIT_HISTORY", null);
        }
    }

    /// <summary>
    /// Raw JSON keeps the exact property names, with a slash after the host.
    /// </summary>
    private static JsonNode Credentials(string token, string url) =>
        JsonNode.Parse($$$"""{"CredentialsType":1,"Domain":"{{{url}}}/","Secret":{"AccessToken":"{{{token}}}"}}""")!;

    /// <summary>
    /// Null when content or its Repositories is missing; otherwise the names joined by spaces.
    /// </summary>
    private static string? Names(JsonObject body) => Join(body["content"]?["Repositories"], r => (string)r!["Name"]!);

    /// <summary>
    /// A missing array gives null and an empty one gives "", which lets tests tell "no list" apart
    /// from "empty list".
    /// </summary>
    private static string? Join(JsonNode? array, Func<JsonNode?, string> select) => array is null ? null : string.Join(' ', array.AsArray().Select(select));

    /// <summary>
    /// Fails the test on any non-success status, using the body text as the message, and returns
    /// the parsed reply.
    /// </summary>
    private async Task<JsonObject> Post(string route, object body)
    {
        var response = await vcs.Platform.PostAsJsonAsync(route, body);
        Assert.True(response.IsSuccessStatusCode, await response.Content.ReadAsStringAsync());
        return (await response.Content.ReadFromJsonAsync<JsonObject>())!;
    }

    /// <summary>
    /// The route picks its strategy from this variable, so it is set only for the duration of the
    /// call.
    /// </summary>
    private async Task<JsonObject> Discover(string strategy, object body)
    {
        Environment.SetEnvironmentVariable("GITLAB_DISCOVERY_STRATEGY", strategy);
        try
        {
            return await Post("discovery/GitLab", body);
        }
        finally
        {
            Environment.SetEnvironmentVariable("GITLAB_DISCOVERY_STRATEGY", null);
        }
    }
}
