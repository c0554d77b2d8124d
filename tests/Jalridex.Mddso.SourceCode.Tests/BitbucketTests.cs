/*
 * Drives the Bitbucket service for both Cloud and Data Center through the fixture's platform
 * routes and bus, and calls its clients, helpers and factories directly where a route can't reach
 * a case. Most scenarios run once per storage, because Cloud repository ids are workspace/slug
 * while Data Center ids are projects/KEY/slug or users/owner/slug. The routes take those ids
 * base64-encoded. Switches such as the discovery strategy and whole-history transfer are set in
 * environment variables only around one request and cleared in finally, so a failed assertion
 * cannot carry them into later tests. Outcomes are checked in the store's git repositories and in
 * the platform outbox.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using Jalridex.Mddso.SourceCode.Clients.Bitbucket;
using Jalridex.Mddso.SourceCode.Clients.Bitbucket.Cloud;
using Jalridex.Mddso.SourceCode.Clients.Bitbucket.DataCenter;
using Jalridex.Mddso.SourceCode.Clients.Bitbucket.DataCenter.Utils;
using Jalridex.Mddso.SourceCode.Exceptions.Bitbucket;
using Jalridex.Mddso.SourceCode.Factories.Bitbucket;
using Jalridex.Mddso.SourceCode.Handlers.Bitbucket.RegularDiscovery;
using Jalridex.Mddso.SourceCode.Helpers;
using Jalridex.Mddso.SourceCode.Helpers.Bitbucket;
using Jalridex.Mddso.SourceCode.Models;
using Jalridex.Mddso.SourceCode.Models.Bitbucket;
using Jalridex.Mddso.SourceCode.Models.Bitbucket.Client.Bitbucket_Datacenter;
using jalridex.mdcs.common;
using jalridex.mdss.eventbus.common;
using Mddso.Common.Events;
using Mddso.Common.Events.Discovery;
using Mddso.Common.Extensions;
using Mddso.Common.Helpers;
using Mddso.Common.Mediator.Integrations.Discovery.EnumerateReferences;
using Mddso.Common.Models;
using Mddso.Common.Models.Pagination;
using Mddso.Common.RpcResponses;
using Mddso.Common.Services.Interfaces;
using Mddso.Common.Services.Interfaces.ServiceSpecific;
using Mddso.Common.Services.Interfaces.ServiceSpecific.Strategies;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using Vcs;

namespace Jalridex.Mddso.SourceCode.Tests;

/// <summary>
/// Bitbucket Cloud (storage-bitbucket-cloud: workspaces alice and team) and Data Center
/// (storage-bitbucket-dc: projects ALICE and TEAM) through the platform's routes against the
/// VcsServer's example data.
/// </summary>
public class BitbucketTests(VcsFixture vcs) : IClassFixture<VcsFixture>
{
    /// <summary>
    /// Storage ids the platform resolves to Cloud and Data Center credentials respectively.
    /// </summary>
    private const string Cloud = "storage-bitbucket-cloud", DataCenter = "storage-bitbucket-dc";

    /// <summary>
    /// Factory over a bare service collection with default HttpClients, used where a test builds
    /// clients for arbitrary URLs or calls helpers without the platform's configuration.
    /// </summary>
    private static readonly IBitbucketClientFactory ClientFactory =
        new BitbucketClientFactory(new ServiceCollection().AddHttpClient().BuildServiceProvider().GetRequiredService<IHttpClientFactory>());

    [Theory]
    [InlineData(Cloud, "alice,team")]
    [InlineData(DataCenter, "ALICE,TEAM")]
    public async Task Workspaces_are_the_Cloud_workspaces_or_the_Data_Center_project_keys(string storage, string workspaces)
    {
        // Cloud reports workspace names and Data Center reports project keys, compared here as one
        // comma-joined string in server order.
        var response = await Post("strategy/workspaces/Bitbucket", new { storageId = storage });

        Assert.Equal(("Success", workspaces), ((string?)response["result"], Join(response["resources"], r => r)));
    }

    [Theory]
    [InlineData(Cloud, "alice/one,alice/two,team/three", "team/three")]
    [InlineData(DataCenter, "ALICE/one,ALICE/two,TEAM/three", "projects/TEAM/three")]
    public async Task Repositories_are_listed_whole_by_pages_by_search_and_prioritized_first(string storage, string all, string prioritizedId)
    {
        var names = all.Split(',');

        // Posts one content request and returns the comma-joined repository names with the next
        // cursor. The cursor is null when the answer has no Pagination.
        async Task<(string Names, string? Cursor)> List(object @event)
        {
            var response = await Post("strategy/content/Bitbucket", new { storageId = storage, @event });
            Assert.Equal("Success", (string?)response["result"]);
            return (Join(response["content"]!["Repositories"], r => r!["Name"]), (string?)response["content"]!["Pagination"]?["Cursor"]);
        }

        // An empty event returns everything in one answer, with no cursor.
        Assert.Equal((all, null), await List(new { }));
        // pageSize 2 returns the first two names with cursor "2". Sending that cursor back returns
        // the third name and no further cursor.
        Assert.Equal(($"{names[0]},{names[1]}", "2"), await List(new { pagination = new { pageSize = 2 } }));
        Assert.Equal((names[2], null), await List(new { pagination = new { pageSize = 2, cursor = "2" } }));
        // Search ignores case, so "TW" matches only two. A search that matches nothing still
        // answers Success with an empty list.
        Assert.Equal((names[1], null), await List(new { search = "TW" }));
        Assert.Equal(("", null), await List(new { search = "c#" }));
        // The prioritized repository comes first and is not listed again; the cursor counts the host's items only.
        var prioritized = new[] { new { repositoryId = prioritizedId, repositoryName = names[2] } };
        // Worked through with pageSize 2: the prioritized three takes one slot and the host's
        // first repository the other, so the cursor is "1", not "2".
        Assert.Equal(($"{names[2]},{names[0]}", "1"), await List(new { pagination = new { pageSize = 2 }, prioritizedRepositories = prioritized }));
    }

    [Theory]
    [InlineData(Cloud, "alice/one")]
    [InlineData(DataCenter, "projects/ALICE/one")]
    public async Task Branches_are_listed_searched_and_paged_with_the_default_reference(string storage, string id)
    {
        // Packs result, joined references, total and default reference into one space-separated
        // string, so each case is a single comparison.
        async Task<string> References(string? search, object? pagination)
        {
            var response = await Post("strategy/references/Bitbucket",
                new { storageId = storage, @event = new { repositoryId = id.EncodeToBase64(), search, pagination } });
            return $"{response["result"]} {Join(response["references"], r => r)} {response["totalReferences"]} {response["defaultReference"]}";
        }

        Assert.Equal("Success develop,main 2 main", await References(null, null));
        // Searching "DEV" ignores case. Unlike the unfiltered call, the reported default becomes
        // develop, the only match, and the total drops to 1.
        Assert.Equal("Success develop 1 develop", await References("DEV", null));
        // Page 2 of size 1 is main, while the total still counts both branches.
        Assert.Equal("Success main 2 main", await References(null, new { pageSize = 1, page = 2 }));
    }

    [Theory]
    [InlineData(Cloud, "alice/one", "ArchiveExtraction")]
    [InlineData(DataCenter, "projects/ALICE/one", "ArchiveExtraction")]
    [InlineData(Cloud, "alice/one", "FullRepositoryDownload")]
    [InlineData(DataCenter, "projects/ALICE/one", "FullRepositoryDownload")]
    public async Task Discovery_gives_the_branch_archive_or_each_file_in_it(string storage, string id, string strategy)
    {
        var repository = vcs.Store.Find("alice", "one")!;
        var commit = (await vcs.Store.ResolveCommit(repository, "develop"))!;
        // Cloud's archives put the entries in a folder named after the repository and commit.
        var prefix = storage == Cloud ? $"alice-one-{commit[..12]}/" : "";
        // Expected paths: every blob in develop's tree, with Cloud's folder prefix added, sorted.
        var files = (await vcs.Store.Tree(repository, "develop"))!.Where(e => e.Type == "blob").Select(e => prefix + e.Path).Order().ToList();
        var scanId = Guid.NewGuid().ToString();

        // The strategy is read from the environment while the request runs. The finally clears it
        // even if the post throws.
        Environment.SetEnvironmentVariable("BITBUCKET_DISCOVERY_STRATEGY", strategy);
        JsonObject finished;
        try
        {
            finished = await Post("discovery/Bitbucket", new { storageId = storage, scan = new { id = scanId, repositoryId = id.EncodeToBase64(), repositoryReference = "develop" } });
        }
        finally
        {
            Environment.SetEnvironmentVariable("BITBUCKET_DISCOVERY_STRATEGY", null);
        }

        Assert.Equal("Success", (string?)finished["state"]);
        // ArchiveExtraction reports each file in the archive as a discovered object, so the paths
        // must equal the tree.
        if (strategy == "ArchiveExtraction")
        {
            Assert.Equal(files, finished["discoveredObjects"]!.AsArray().Select(o => (string)o!["objectInformation"]!["path"]!).Order());
            return;
        }

        // FullRepositoryDownload instead publishes an event holding the archive's download
        // information. The event is found in the outbox by this run's fresh scan id.
        var published = (await vcs.Platform.GetFromJsonAsync<JsonArray>("outbox"))!.Single(e => (string?)e!["body"]!["scanId"] == scanId)!["body"]!;
        // Web defaults give camelCase names and the converter reads enums as text, to match the
        // published JSON.
        var download = published["downloadObjectInformation"]!.Deserialize<DownloadObjectInformation>(new JsonSerializerOptions(JsonSerializerDefaults.Web) { Converters = { new JsonStringEnumConverter() } })!;
        // Downloading through the registered downloader shows that the published information
        // really fetches the archive.
        using var archive = await vcs.Services.GetRequiredService<IObjectDownloader>().DownloadObjectAsync(download, CancellationToken.None);
        using var zip = new ZipArchive(await archive.Response.Content.ReadAsStreamAsync());
        // Directory entries have an empty Name and are dropped, leaving only file paths.
        Assert.Equal(files, zip.Entries.Where(e => e.Name != "").Select(e => e.FullName).Order());
    }

    [Fact]
    public async Task Archive_extraction_of_a_branch_named_with_a_slash_and_a_plus_gets_its_files_under_one_archive_name()
    {
        var repository = vcs.Store.Find("team", "three")!;
        // Points the new branch at develop's commit, so its files are develop's files.
        await RepositoryStore.Git(repository.GitDirectory, ["branch", "-f", "feature/a+b", "develop"]);
        var files = (await vcs.Store.Tree(repository, "develop"))!.Where(e => e.Type == "blob").Select(e => e.Path).Order();

        var discovered = (await Post("discovery/Bitbucket", new { storageId = DataCenter, scan = new { id = "scan-feature",
            repositoryId = "projects/TEAM/three".EncodeToBase64(), repositoryReference = "feature/a+b" } }))["discoveredObjects"]!.AsArray();

        Assert.Equal(files, discovered.Select(o => (string)o!["objectInformation"]!["path"]!).Order());
        // Every object names the same archive, with slashes in the id and branch turned into
        // underscores and the plus kept: projects/TEAM/three on feature/a+b gives
        // projects_TEAM_three_feature_a+b.zip.
        Assert.All(discovered, o => Assert.Equal("projects_TEAM_three_feature_a+b.zip", (string?)o!["downloadObjectInformation"]!["fileName"]));
    }

    [Theory]
    [InlineData(Cloud, "account-bitbucket-cloud", "alice/one", "{0}/2.0/repositories/alice/one/src/{1}/src/app.js")]
    [InlineData(DataCenter, "account-bitbucket-dc", "projects/ALICE/one", "{0}/rest/api/latest/projects/ALICE/repos/one/raw/src/app.js?at=refs/heads/main")]
    public async Task Retried_download_information_waits_then_names_the_stored_link_with_the_storage_authorization(string storage, string account, string id, string link)
    {
        var repository = vcs.Store.Find("alice", "one")!;
        var commit = (await vcs.Store.ResolveCommit(repository, "main"))!;
        // Metadata as stored for a discovered file. The self link is filled in with the server URL
        // and commit; Cloud's form addresses the commit and Data Center's addresses main.
        var metadata = new BitbucketSdkObjectStorageMetadata { Path = "src/app.js", CommitHash = commit, LinkSelf = string.Format(link, vcs.VcsUrl, commit), RepositoryId = id.EncodeToBase64() };
        var request = new
        {
            protocolType = "Bitbucket", storageMessage = new { id = storage, accountId = account },
            objectStorageMetadata = JsonSerializer.Serialize(metadata), objectPath = "src/app.js", objectSize = 74
        };

        // The handler first waits its fixed time (15 minutes): the bus gives no answer meanwhile.
        using (var wait = new CancellationTokenSource(TimeSpan.FromSeconds(1)))
        {
            // One second is enough to see the request still pending. Its cancellation surfaces as
            // an OperationCanceledException.
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => vcs.Platform.PostAsJsonAsync("bus/RequestDownloadObjectInformation/Bitbucket", request, wait.Token));
        }

        // What it then answers: the stored link with the storage's authorization, which fetches the file.
        var credentials = (BitbucketCredentialsMessage)(await vcs.Services.GetRequiredService<IDiscoveryHelper>()
            .GetStorageMessage(new StorageMessage { Id = storage, AccountId = account }, ProtocolType.Bitbucket, CancellationToken.None) as SourceCodeDiscoveryStorageMessage<BitbucketCredentialsMessage>)!.Credentials;
        // Rebuilds that answer by hand: the storage's credentials, a client for them, and the REST
        // download information for the self link with the client's scheme and credential.
        var client = vcs.Services.GetRequiredService<IBitbucketClientFactory>().CreateBitbucketClient(credentials, "MDSecureSupplyChain");
        var information = vcs.Services.GetRequiredService<IRetrieverHandlerHelper>().GetBitbucketRestDownloadInformation(client.GetScheme(), client.GetCredential(), metadata.LinkSelf, 74);
        using var file = await vcs.Services.GetRequiredService<IObjectDownloader>().DownloadObjectAsync(information, CancellationToken.None);
        // The fetched bytes must equal main's copy of the file in the store.
        Assert.Equal(await vcs.Store.File(repository, "main", "src/app.js"), await file.Response.Content.ReadAsByteArrayAsync());
    }

    [Theory]
    [InlineData(Cloud, "scan-bitbucket-cloud", "alice/one", "alice/one", "main", "ArchiveExtraction", "src/app.js", "src/lib/util.js")]
    [InlineData(DataCenter, "scan-bitbucket-dc", "projects/ALICE/two", "alice/two", "main", "ArchiveExtraction", "src/app.js", "src/lib/util.js")]
    [InlineData(Cloud, "scan-bitbucket-cloud-archive", "team/three", "team/three", "main", "FullRepositoryDownload", "README.md", "src/app.js")]
    [InlineData(DataCenter, "scan-bitbucket-dc-archive", "projects/TEAM/three", "team/three", "develop", "FullRepositoryDownload", "README.md", "src/lib/feature.js")]
    public async Task Soft_delete_empties_the_blocked_file_in_one_commit_when_the_workflow_asks(string storage, string scan, string id, string fullName,
        string branch, string strategy, string blocked, string clean)
    {
        var repository = vcs.Store.Find(fullName.Split('/')[0], fullName.Split('/')[1])!;
        // Head of the branch before any request. The soft-delete commit must have it as its only
        // parent.
        var before = (await vcs.Store.LastCommit(repository, branch))!.Sha;

        // Sends one remediation request for the workflow with the strategy set. It then returns
        // the messages of every AuditLog event in the outbox, including those from earlier tests.
        async Task<List<string?>> Delete(string workflow)
        {
            Environment.SetEnvironmentVariable("BITBUCKET_DISCOVERY_STRATEGY", strategy);
            try
            {
                var response = await vcs.Bus("RequestDeleteFilesRemediation", "Bitbucket", new
                {
                    scan = new { id = scan, storageId = storage, scanExtProps = new { workflowId = workflow, protocolType = "bitbucket", repositoryReference = branch, repositoryId = id.EncodeToBase64() } }
                });
                Assert.Equal(HttpStatusCode.NoContent, response.StatusCode);
            }
            finally
            {
                Environment.SetEnvironmentVariable("BITBUCKET_DISCOVERY_STRATEGY", null);
            }

            return (await vcs.Platform.GetFromJsonAsync<JsonArray>("outbox"))!.Where(e => (string?)e!["event"] == "AuditLog").Select(e => (string?)e!["body"]!["message"]).ToList();
        }

        // workflow-off must leave the branch head where it was.
        var audits = await Delete("workflow-off");
        Assert.Equal(before, (await vcs.Store.LastCommit(repository, branch))!.Sha);

        // Only audits added by the second request count. There must be exactly one, ending with
        // the blocked file's name.
        Assert.EndsWith($"{Path.GetFileName(blocked)} was soft deleted", Assert.Single((await Delete("workflow-soft-delete-blocked")).Skip(audits.Count)));
        var commit = (await vcs.Store.LastCommit(repository, branch))!;
        // diff-tree lists the paths the new commit changed, and only the blocked file may appear.
        var (_, changed, _) = await RepositoryStore.Git(repository.GitDirectory, ["diff-tree", "--no-commit-id", "--name-only", "-r", commit.Sha]);
        Assert.Equal((VcsFixture.SoftDeleteCommitMessage, before, blocked),
            (commit.Message, commit.Parents.Single(), System.Text.Encoding.UTF8.GetString(changed).Trim()));
        // The blocked file is still present but empty.
        Assert.Empty((await vcs.Store.File(repository, branch, blocked))!);
        // The untouched file is byte-equal to its copy at the earlier head.
        Assert.Equal(await vcs.Store.File(repository, before, clean), await vcs.Store.File(repository, branch, clean));
    }

    [Theory]
    [InlineData(Cloud, "bitbucket-cloud-alice", "alice/one", false)]
    [InlineData(DataCenter, "bitbucket-dc-alice", "projects/ALICE/one", false)]
    [InlineData(Cloud, "bitbucket-cloud-alice", "alice/one", true)]
    [InlineData(DataCenter, "bitbucket-dc-alice", "projects/ALICE/one", true)]
    public async Task Send_bundles_the_reference_with_its_last_commit_or_its_whole_history(string storage, string storageName, string id, bool wholeHistory)
    {
        var repository = vcs.Store.Find("alice", "one")!;
        var transmissionId = Guid.NewGuid().ToString();

        var info = await Send(storage, storageName, id, wholeHistory, transmissionId);

        // The bundle is written under the returned file name in the fixture's outbox directory.
        var bundle = Path.Combine(vcs.Outbox, (string)info["fileName"]!);
        var size = new System.IO.FileInfo(bundle).Length;
        // With chunkSize 512 the chunk count is the size rounded up: a 1,300-byte bundle gives
        // (1300 + 511) / 512 = 3. The repository name is the same on both storages.
        Assert.Equal((size, (size + 511) / 512, "alice/one"),
            (long.Parse((string)info["fileSize"]!), long.Parse((string)info["chunkCount"]!), (string?)info["repositoryBundleAdditionalInfo"]!["repositoryName"]));
        var work = Directory.CreateTempSubdirectory("bundle").FullName;
        try
        {
            // A bare repository receives the bundle so its objects can be counted.
            VcsFixture.Git(work, "init", "--quiet", "--bare");
            // bundle verify must list develop's current commit as refs/heads/develop.
            Assert.Contains($"{await vcs.Store.ResolveCommit(repository, "develop")} refs/heads/develop", VcsFixture.Git(work, "bundle", "verify", bundle));
            VcsFixture.Git(work, "bundle", "unbundle", bundle);
            // Counts commit objects after unbundling: 1 when only the last commit is sent, 2 with
            // the whole history.
            Assert.Equal(wholeHistory ? 2 : 1, VcsFixture.Git(work, "cat-file", "--batch-all-objects", "--batch-check=%(objecttype)").Split('\n').Count(t => t == "commit"));
        }
        finally
        {
            Directory.Delete(work, recursive: true);
        }

        // Each transfer also publishes a CrossDomainLogOngoing event carrying its transmission id.
        Assert.Contains((await vcs.Platform.GetFromJsonAsync<JsonArray>("outbox"))!,
            e => (string?)e!["event"] == "CrossDomainLogOngoing" && (string?)e["body"]!["transmissionId"] == transmissionId);
    }

    [Theory]
    [InlineData(Cloud, "bitbucket-cloud-alice", "alice/two", "two")]
    [InlineData(DataCenter, "bitbucket-dc-alice", "projects/ALICE/two", "projects/ALICE/two")]
    public async Task Import_pushes_the_reference_or_a_new_branch_with_a_pull_request_to_it(string storage, string storageName, string id, string name)
    {
        // The bundle holds develop's last commit; develop is set back to that commit's parent, as on a
        // target that received the earlier transfer, and the OriginalBranch import moves it on again.
        var repository = vcs.Store.Find("alice", "two")!;
        // develop's current commit, which the bundle carries and the imports must deliver.
        var develop = await vcs.Store.ResolveCommit(repository, "develop");
        var bundle = (string)(await Send(storage, storageName, id, wholeHistory: false, "import"))["fileName"]!;

        // Imports the bundle to develop with the given push behaviour. The repository name is the
        // slug on Cloud and the full id on Data Center.
        async Task Import(string pushBehaviour)
        {
            var response = await vcs.Platform.PostAsJsonAsync("transfer/import", new
            {
                @event = new { protocolType = "Bitbucket", repositoryName = name, reference = "develop", transmissionId = "import" },
                highsideConfig = new { storageId = storage }, globalConfig = new { pushBehaviour }, bundlePath = bundle
            });
            Assert.True(response.IsSuccessStatusCode, await response.Content.ReadAsStringAsync());
        }

        // develop is pointed at main before the import. The branch list is taken afterwards, so
        // only branches the import creates count as new.
        await RepositoryStore.Git(repository.GitDirectory, ["update-ref", "refs/heads/develop", "refs/heads/main"]);
        var branches = (await vcs.Store.Branches(repository)).Select(b => b.Name).ToList();
        await Import("Branch");
        // Branch behaviour leaves develop alone. It pushes one new develop- branch at the bundled
        // commit and opens a pull request from it into develop.
        var pushed = Assert.Single(await vcs.Store.Branches(repository), b => !branches.Contains(b.Name));
        Assert.Equal((true, develop), (pushed.Name.StartsWith("develop-"), pushed.Commit));
        Assert.Equal((pushed.Name, "develop", "Cross-domain transfer: develop"), vcs.Store.PullRequests(repository).Select(p => (p.Source, p.Target, p.Title)).Last());

        // OriginalBranch moves develop itself to the bundled commit.
        await Import("OriginalBranch");
        Assert.Equal(develop, await vcs.Store.ResolveCommit(repository, "develop"));
    }

    [Fact]
    public async Task Strategies_answer_Error_for_other_credentials_and_Failure_for_what_the_host_refuses()
    {
        // Deserializes GitLab credentials to hand the Bitbucket strategies credentials of another
        // kind.
        Assert.True(vcs.Services.GetRequiredService<ICredentialsDeserializer>().TryDeserializeCredentials(
            """{"CredentialsType":1,"Domain":"http://127.0.0.1","Secret":{"AccessToken":"t"}}""", ProtocolType.GitLab, out var gitLab));
        var refused = new BitbucketDataCenterCredentialsMessage(vcs.VcsUrl, new BitbucketDataCenterSecret("token-unknown"));
        var known = new BitbucketDataCenterCredentialsMessage(vcs.VcsUrl, new BitbucketDataCenterSecret("token-alice"));
        // Strategies taken from the container by their Bitbucket key and called directly,
        // bypassing the routes.
        var workspaces = vcs.Services.GetRequiredKeyedService<IEnumerateWorkspaceStrategy>(ProtocolType.Bitbucket);
        var references = vcs.Services.GetRequiredKeyedService<IEnumerateReferencesStrategy>(ProtocolType.Bitbucket);
        var content = vcs.Services.GetRequiredKeyedService<IEnumerateStorageContentStrategy>(ProtocolType.Bitbucket);

        Task<EnumerateRepositoryReferenceResponse> References(string id, CredentialsMessage credentials) => references.EnumerateReferences(new EnumerateRepositositoryReferencesQueryRequest
        {
            EnumerateRepositoryReferencesEvent = new EnumerateRepositoryReferencesEvent { RepositoryId = id.EncodeToBase64() }
        }, credentials, CancellationToken.None);

        // Credentials of another service, or an empty storage message, give Error.
        Assert.Equal(RpcResponse.ResultType.Error, (await workspaces.EnumerateWorkspaces(gitLab!)).Result);
        Assert.Equal(RpcResponse.ResultType.Error, (await References("projects/ALICE/one", gitLab!)).Result);
        Assert.Equal(RpcResponse.ResultType.Error, (await content.EnumerateStorageContent(new StorageMessage(), new EnumerateStorageContentEvent())).Result);

        // What the host refuses gives Failure with the cause in the message: an unknown token, a
        // project-qualified id naming no repository, and a Cloud-form id given to the Data Center
        // client.
        var unauthorized = await workspaces.EnumerateWorkspaces(refused);
        var unknown = await References("projects/ALICE/none", known);
        var badId = await References("alice/one", known);
        Assert.Equal((RpcResponse.ResultType.Failure, true), (unauthorized.Result, unauthorized.ResponseMessage!.Contains("Unauthorized")));
        Assert.Equal((RpcResponse.ResultType.Failure, true), (unknown.Result, unknown.ResponseMessage!.Contains("NotFound")));
        Assert.Equal((RpcResponse.ResultType.Failure, true), (badId.Result, badId.ResponseMessage!.Contains("Invalid Data Center repository ID format")));
    }

    [Fact]
    public void Credentials_choose_the_Cloud_or_Data_Center_client_and_its_authorization()
    {
        // Cloud credentials give Basic authorization over base64 of email:token. Data Center gives
        // Bearer with the token unchanged.
        var cloud = ClientFactory.CreateBitbucketClient(new BitbucketCloudCredentialsMessage("a@b.c", new BitbucketCloudSecret("token")), "MDSecureSupplyChain");
        var dataCenter = ClientFactory.CreateBitbucketClient(
            new BitbucketDataCenterCredentialsMessage("http://127.0.0.1:7990/bitbucket", new BitbucketDataCenterSecret("pat")), "MDSecureSupplyChain");

        Assert.IsAssignableFrom<IBitbucketCloudClient>(cloud);
        Assert.Equal((BitbucketClientType.Cloud, "Basic", Convert.ToBase64String("a@b.c:token"u8)), (cloud.ClientType, cloud.GetScheme(), cloud.GetCredential()));
        Assert.IsAssignableFrom<IBitbucketDataCenterClient>(dataCenter);
        Assert.Equal((BitbucketClientType.DataCenter, "Bearer", "pat"), (dataCenter.ClientType, dataCenter.GetScheme(), dataCenter.GetCredential()));
        // The download link keeps the domain's base path before rest/api/latest.
        Assert.Equal("http://127.0.0.1:7990/bitbucket/rest/api/latest/projects/P/repos/r/archive?at=main&format=zip",
            dataCenter.GetRepositoryDownloadLink("projects/P", "r", "main", ArchiveType.Zip));
        // A non-http scheme, a domain without a scheme and an empty Cloud token are each refused
        // when the client is created.
        Assert.Throws<BitbucketClientException>(() => ClientFactory.CreateBitbucketClient(
            new BitbucketDataCenterCredentialsMessage("ftp://127.0.0.1", new BitbucketDataCenterSecret("pat")), "MDSecureSupplyChain"));
        Assert.Throws<BitbucketClientException>(() => ClientFactory.CreateBitbucketClient(
            new BitbucketDataCenterCredentialsMessage("bitbucket.local", new BitbucketDataCenterSecret("pat")), "MDSecureSupplyChain"));
        Assert.Throws<BitbucketClientException>(() => ClientFactory.CreateBitbucketClient(
            new BitbucketCloudCredentialsMessage("a@b.c", new BitbucketCloudSecret("")), "MDSecureSupplyChain"));
    }

    [Fact]
    public void Ids_name_the_workspace_project_or_user_and_identities_read_them_back()
    {
        var cloud = ClientFactory.CreateBitbucketClient(new BitbucketCloudCredentialsMessage("a@b.c", new BitbucketCloudSecret("t")), "MDSecureSupplyChain");
        var dataCenter = DataCenterClient();
        // Data Center repository whose project has the given type. An owner is set only when one
        // is passed.
        BitbucketDataCenterRepository Repository(string type, string? owner) =>
            new() { Slug = "repo", Project = new BitbucketDataCenterProject { Key = "KEY", Type = type, Owner = owner is null ? null : new BitbucketDataCenterOwner { Slug = owner } } };

        // NORMAL projects map to projects/KEY/slug and PERSONAL ones to users/owner/slug. Encoding
        // an id and reading it back through GetIdentity must give the same owner filter and slug.
        foreach (var (repository, expected) in new[] { (Repository("NORMAL", null), "projects/KEY/repo"), (Repository("PERSONAL", "jo.doe"), "users/jo.doe/repo") })
        {
            var id = DataCenterHelper.GenerateRepositoryId(repository);
            var identity = dataCenter.GetIdentity(DataCenterHelper.EncodeId(id));
            Assert.Equal((expected.EncodeToBase64(), DataCenterHelper.BuildOwnerFilter(id), "repo"),
                (DataCenterHelper.EncodeId(id), identity.GetRepositoryOwnerFilter(), identity.GetRepositorySlug()));
        }

        // Decoding a Cloud id returns it unchanged. A third Cloud part, a groups prefix, or an
        // extra Data Center part each throw ArgumentException.
        Assert.Equal("team/three", cloud.GetIdentity("team/three".EncodeToBase64()).GetRepositoryId());
        Assert.Throws<ArgumentException>(() => cloud.GetIdentity("team/three/x", decoded: true));
        Assert.Throws<ArgumentException>(() => dataCenter.GetIdentity("groups/KEY/repo", decoded: true));
        Assert.Throws<ArgumentException>(() => dataCenter.GetIdentity("projects/KEY/repo/x", decoded: true));
    }

    [Fact]
    public async Task A_page_window_keeps_the_host_cursor_only_when_it_takes_the_rest_of_the_page()
    {
        var helper = new BitbucketPaginationHelper(DataCenterClient(), NullLoggerFactory.Instance);
        var cloudHelper = new BitbucketPaginationHelper(
            ClientFactory.CreateBitbucketClient(new BitbucketCloudCredentialsMessage("a@b.c", new BitbucketCloudSecret("t")), "MDSecureSupplyChain"), NullLoggerFactory.Instance);

        // Reads page 1 of size 3 from the Data Center server, skipping skip items and keeping
        // take. It reports the names, IsLastPage and the next cursor.
        async Task<string> Window(int skip, int take)
        {
            var page = (await helper.GetBitbucketClientPage(new PageBasedPagination { Page = 1, PageSize = 3, SkipInsidePage = skip, Take = take }))!;
            return $"{string.Join(",", page.Repositories!.Select(r => r.Name))} {page.IsLastPage} {page.NextCursor}";
        }

        // The hosts' largest pages: 100 items on Cloud, 1000 on Data Center.
        Assert.Equal((100, 500), (cloudHelper.GetPageBasedPagination(0, 500).Take, helper.GetPageBasedPagination(0, 500).Take));
        // Taking items 1–2 of 3 leaves one behind on the page, so there is no cursor and the page
        // is not the last. Taking items 2–3 uses up the page, so the host's cursor, 0, is kept.
        Assert.Equal("ALICE/one,ALICE/two False ", await Window(0, 2));
        Assert.Equal("ALICE/two,TEAM/three True 0", await Window(1, 2));
        // With no cursor, IsLastPage is false for 2 and true for 3 on a server holding three
        // repositories.
        Assert.Equal((false, true), (await helper.IsLastPage(2, null, CancellationToken.None), await helper.IsLastPage(3, null, CancellationToken.None)));
    }

    [Fact]
    public async Task The_retry_policy_retries_throttling_and_request_errors_but_not_an_unreachable_host_or_other_statuses()
    {
        // A retry is noted before its wait (30 seconds): the call is left to finish alone.
        foreach (var first in new Func<Task<HttpResponseMessage>>[]
                 {
                     () => Task.FromResult(new HttpResponseMessage(HttpStatusCode.TooManyRequests)),
                     () => throw new HttpRequestException("connection reset")
                 })
        {
            // A fresh policy for each case, because ErrorMessages gathers messages from every
            // retry.
            var retried = BitbucketClientHelper.BuildRetryPolicy();
            var calls = 0;
            // The first call is throttled or throws and the second succeeds. The task is
            // discarded, and only the message written before the wait is checked.
            _ = retried.Policy.ExecuteAsync(() => ++calls == 1 ? first() : Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK)));
            Assert.Contains("Retry attempt 1", Assert.Single(retried.ErrorMessages));
        }

        // A refused connection is rethrown at once and a 500 is returned as it is, neither adding
        // a retry message.
        var refused = BitbucketClientHelper.BuildRetryPolicy();
        await Assert.ThrowsAsync<HttpRequestException>(() => refused.Policy.ExecuteAsync(() =>
            throw new HttpRequestException("refused", new System.Net.Sockets.SocketException((int)System.Net.Sockets.SocketError.ConnectionRefused))));
        var failed = BitbucketClientHelper.BuildRetryPolicy();
        Assert.Equal(HttpStatusCode.InternalServerError, (await failed.Policy.ExecuteAsync(() => Task.FromResult(new HttpResponseMessage(HttpStatusCode.InternalServerError)))).StatusCode);
        Assert.Empty(refused.ErrorMessages.Concat(failed.ErrorMessages));
    }

    [Fact]
    public void Discovery_handler_is_chosen_by_discovery_mode()
    {
        // The factory only chooses a handler type here, so its first dependency can be null.
        var factory = new BitbucketDiscoveryHandlerFactory(null!, NullLogger<BitbucketStorageDiscoveryHandler>.Instance);

        Assert.IsType<BitbucketStorageDiscoveryHandler>(factory.CreateDiscoveryHandler(DiscoveryMode.Storage));
        Assert.IsType<BitbucketDirectoryDiscoveryHandler>(factory.CreateDiscoveryHandler(DiscoveryMode.Directory));
        Assert.IsType<BitbucketObjectDiscoveryHandler>(factory.CreateDiscoveryHandler(DiscoveryMode.Object));
        // MultipleArchiveProcessing has no Bitbucket handler and throws.
        Assert.Throws<ArgumentOutOfRangeException>(() => factory.CreateDiscoveryHandler(DiscoveryMode.MultipleArchiveProcessing));
    }

    [Fact]
    public void Storages_are_equal_by_token_and_normalized_domain_or_by_email_and_token()
    {
        // Data Center storage with only credentials set, which is all the comparer is given here.
        BitbucketStorageMessage DataCenter(string domain, string token) =>
            new() { StorageCredentials = new BitbucketDataCenterCredentialsMessage(domain, new BitbucketDataCenterSecret(token)) };
        BitbucketStorageMessage Cloud() => new() { StorageCredentials = new BitbucketCloudCredentialsMessage("a@b.c", new BitbucketCloudSecret("t")) };

        Assert.True(BitbucketServiceEqualityComparer.AreStoragesEqual(DataCenter("https://www.Bitbucket.local/", "t"), DataCenter("bitbucket.local", "t")));
        Assert.False(BitbucketServiceEqualityComparer.AreStoragesEqual(DataCenter("bitbucket.local", "t"), DataCenter("bitbucket.local", "u")));
        Assert.False(BitbucketServiceEqualityComparer.AreStoragesEqual(DataCenter("bitbucket.local", "t"), Cloud()));
        Assert.True(BitbucketServiceEqualityComparer.AreStoragesEqual(Cloud(), Cloud()));
    }

    /// <summary>
    /// Data Center client for the fixture's server with the known token.
    /// </summary>
    private IBitbucketClient DataCenterClient() =>
        ClientFactory.CreateBitbucketClient(new BitbucketDataCenterCredentialsMessage(vcs.VcsUrl, new BitbucketDataCenterSecret("token-alice")), "MDSecureSupplyChain");

    /// <summary>
    /// POST /transfer/file for develop of the repository, whose platform id combines the storage's name and the host's id.
    /// </summary>
    private async Task<JsonObject> Send(string storage, string storageName, string id, bool wholeHistory, string transmissionId)
    {
        // The whole-history switch is read from the environment. null removes it, so only the last
        // commit is sent.
        Environment.SetEnvironmentVariable("CROSS_DOMAIN_COPY_ENTIRE_GIT_COMMIT_HISTORY", wholeHistory ? "true" : null);
        try
        {
            // The platform id joins the storage name with the encoded host id. chunkSize 512 sets
            // the chunkCount in the answer.
            return await Post("transfer/file", new
            {
                protocolType = "Bitbucket", repositoryId = MetadataHelper.GenerateRepositoryId(storageName, id.EncodeToBase64()), reference = "develop",
                transmissionId, storageId = storage, chunkSize = 512
            });
        }
        finally
        {
            Environment.SetEnvironmentVariable("CROSS_DOMAIN_COPY_ENTIRE_GIT_COMMIT_HISTORY", null);
        }
    }

    private async Task<JsonObject> Post(string route, object body)
    {
        var response = await vcs.Platform.PostAsJsonAsync(route, body);
        // The response body is the assertion message, so a failing route shows its own error.
        Assert.True(response.IsSuccessStatusCode, await response.Content.ReadAsStringAsync());
        return (await response.Content.ReadFromJsonAsync<JsonObject>())!;
    }

    /// <summary>
    /// Joins the string form of value for each array item with commas. A missing array throws.
    /// </summary>
    private static string Join(JsonNode? array, Func<JsonNode?, JsonNode?> value) => string.Join(",", array!.AsArray().Select(item => (string?)value(item)));
}
