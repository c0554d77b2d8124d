/*
 * Runs the source-code service end to end under xUnit. ServiceHostFixture builds and starts a host
 * from Program.AddService once per test class. ServiceTests drives that host in three ways:
 * through bus routes posted over HTTP, through services resolved from it, and through fresh
 * providers built from the same registrations. Environment variables set the platform endpoint at
 * start-up and the discovery strategies, and every helper that sets one puts the previous value
 * back. For the soft-delete tests, RecordedRemediation answers the repositories, the account
 * lookup, the audit log, file deletion and the platform RPCs, and records which paths were
 * deleted.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Channels;
using Jalridex.Mddso.SourceCode.Clients.Git;
using Jalridex.Mddso.SourceCode.Exceptions;
using Jalridex.Mddso.SourceCode.Factories;
using Jalridex.Mddso.SourceCode.Handlers.Remediations.SoftDelete;
using Jalridex.Mddso.SourceCode.Models.AzureDevOps;
using Jalridex.Mddso.SourceCode.Models.Bitbucket;
using Jalridex.Mddso.SourceCode.Models.Gitea;
using Jalridex.Mddso.SourceCode.Models.GitHub;
using Jalridex.Mddso.SourceCode.Models.GitLab;
using Jalridex.Mddso.SourceCode.Models.Svn;
using Jalridex.Mddso.SourceCode.Services.Discovery;
using Jalridex.Mddso.SourceCode.Services.Discovery.Bitbucket;
using jalridex.mdcs.common;
using jalridex.mdss.core.infrastructure;
using jalridex.mdss.database.common;
using jalridex.mdss.eventbus.common;
using Mddso.Common.Data.Composites;
using Mddso.Common.Data.Entities;
using Mddso.Common.Data.Projections;
using Mddso.Common.Data.Repositories;
using Mddso.Common.Extensions;
using Mddso.Common.Events;
using Mddso.Common.Events.Discovery;
using Mddso.Common.Events.WebHooks;
using Mddso.Common.Helpers;
using Mddso.Common.Logging;
using Mddso.Common.Models;
using Mddso.Common.RpcResponses;
using Mddso.Common.Services.Interfaces;
using Mddso.Common.Services.Interfaces.ServiceSpecific;
using Mddso.Common.Mq.Constants;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using File = jalridex.mdss.database.common.File;

namespace Jalridex.Mddso.SourceCode.Tests;

/// <summary>
/// The whole service as Program joins it: a host started from Program's registrations, reached
/// through the platform stand-in's routes on a free loopback port.
/// </summary>
public class ServiceHostFixture : IAsyncLifetime
{
    /// <summary>
    /// Only InitializeAsync sets this, and Services and DisposeAsync dereference it unchecked, so
    /// neither may be used before initialization.
    /// </summary>
    private IHost? _host;

    /// <summary>
    /// InitializeAsync replaces this with the very collection the host was built from, so the
    /// registration test walks exactly what the running host knows.
    /// </summary>
    public IServiceCollection Registrations { get; private set; } = new ServiceCollection();
    public IServiceProvider Services => _host!.Services;
    /// <summary>
    /// Base address for the platform's HTTP routes; Bus and the tests post relative paths such as
    /// "bus/{event}/{key}" against it, and the same URL reaches the host through PLATFORM_URL.
    /// </summary>
    public HttpClient Platform { get; } = new() { BaseAddress = new Uri(LoopbackHost.DeadUrl()) };

    /// <summary>
    /// The folder of the events the service published (events.jsonl) and of the bundles it sent.
    /// </summary>
    public string Outbox { get; } = Path.Combine(Path.GetTempPath(), "service-tests-" + Guid.NewGuid().ToString("N"));

    /// <summary>
    /// Order matters here: the registrations are captured before Build, and the variables are set
    /// after Build but before StartAsync, since they are read when the host starts.
    /// </summary>
    public virtual async Task InitializeAsync()
    {
        var builder = Host.CreateApplicationBuilder();
        // Program.AddService is the service's own registration entry point;
        // RecordedRemediation.Run reuses the same call to build a provider without a host.
        Program.AddService(builder.Services);
        Registrations = builder.Services;
        _host = builder.Build();
        // The platform stand-in reads its settings when the host starts.
        Environment.SetEnvironmentVariable("PLATFORM_URL", Platform.BaseAddress!.ToString());
        Environment.SetEnvironmentVariable("PLATFORM_OUTBOX", Outbox);
        // The finally clears both variables even when start-up throws, so these process-wide
        // settings never carry over into other tests or a later fixture.
        try
        {
            await _host.StartAsync();
        }
        finally
        {
            Environment.SetEnvironmentVariable("PLATFORM_URL", null);
            Environment.SetEnvironmentVariable("PLATFORM_OUTBOX", null);
        }
    }

    public virtual async Task DisposeAsync()
    {
        // Stops the hosted services first, then disposes the host, so they shut down while the
        // provider is still alive.
        await _host!.StopAsync();
        _host.Dispose();
    }

    /// <summary>
    /// POST /bus/{event}/{key}, waiting while the service's OnStarted has not subscribed yet.
    /// </summary>
    public async Task<HttpResponseMessage> Bus(string eventName, string key, object body)
    {
        // Retries only a 404, the answer the route gives while no subscriber exists yet for the
        // event and key; any other status is returned at once.
        for (var attempt = 0; ; attempt++)
        {
            var response = await Platform.PostAsJsonAsync($"bus/{eventName}/{key}", body);
            // The cap allows at most 51 posts with 100 ms between them, about five seconds, after
            // which the last 404 goes back to the caller for its own assertion.
            if (response.StatusCode != HttpStatusCode.NotFound || attempt == 50)
            {
                return response;
            }

            await Task.Delay(100);
        }
    }
}

/// <summary>
/// All tests of the class share one host through IClassFixture, so each test must leave environment
/// variables and host state as it found them.
/// </summary>
public class ServiceTests(ServiceHostFixture service) : IClassFixture<ServiceHostFixture>
{
    [Fact]
    public async Task Every_subscription_reaches_its_handler()
    {
        // An unknown protocolType in the body comes back as an Error reply naming that type, which
        // proves a handler is subscribed for each routing key.
        foreach (var protocol in new[] { "GitHub", "Bitbucket" })
        {
            var response = await service.Bus("RequestDownloadObjectInformation", protocol, new { protocolType = "Unknown" });
            var body = await response.Content.ReadFromJsonAsync<JsonObject>();
            Assert.Equal("Error", (string?)body!["result"]);
            Assert.Contains("Provided protocol type: Unknown", (string?)body["responseMessage"]);
        }

        // Delete-files remediation replies carry no content, so a 204 from every protocol key
        // shows that a handler received the message.
        foreach (var protocol in new[] { "AzureDevOps", "Bitbucket", "GitHub", "GitLab", "Gitea" })
        {
            var response = await service.Bus("RequestDeleteFilesRemediation", protocol, new { scan = new { id = "scan" } });
            Assert.Equal(HttpStatusCode.NoContent, response.StatusCode);
        }

        foreach (var vendor in new[] { "Github", "Gitlab", "Bitbucket" })
        {
            // An empty JSON payload fails differently per vendor: Bitbucket tries to process it
            // and reports a failure, while Github and Gitlab reply that event-based scanning is
            // not implemented.
            var extract = await (await service.Bus("ExtractScanMetadata", vendor, new { storageVendor = vendor, payload = "{}" }))
                .Content.ReadFromJsonAsync<JsonObject>();
            Assert.StartsWith(vendor == "Bitbucket" ? "Process Webhook event for Bitbucket type failed" : "Event-based scanning is not implemented",
                (string?)extract!["responseMessage"]);

            var eventTypes = await (await service.Bus("GetWebhookEventTypes", vendor, new { storageVendor = vendor }))
                .Content.ReadFromJsonAsync<JsonObject>();
            // Every vendor must also answer the webhook event type query with at least one
            // supported event.
            Assert.NotEmpty(eventTypes!["supportedEvents"]!.AsArray());
        }

        // No handler of the service deletes files in a local folder.
        Assert.Equal(HttpStatusCode.NotFound, (await service.Platform.PostAsJsonAsync("bus/RequestDeleteFilesRemediation/LocalFolder", new { scan = new { id = "scan" } })).StatusCode);
    }

    [Fact]
    public void Every_registration_of_the_service_resolves()
    {
        // Only registrations whose service or implementation type comes from the service's
        // assembly, or from the one holding ICredentialsDeserializer, are checked; framework and
        // library registrations are left out.
        var ownAssemblies = new[] { typeof(Program).Assembly, typeof(ICredentialsDeserializer).Assembly };
        var failures = new List<string>();
        // A scope lets scoped registrations resolve, and it is disposed when the method ends.
        using var scope = service.Services.CreateScope();
        // Open generic definitions cannot be resolved without type arguments, so they are skipped;
        // keyed descriptors keep their implementation in KeyedImplementationType, hence the
        // branch.
        foreach (var registration in service.Registrations.Where(r => !r.ServiceType.IsGenericTypeDefinition
                     && (ownAssemblies.Contains(r.ServiceType.Assembly) || ownAssemblies.Contains((r.IsKeyedService ? r.KeyedImplementationType : r.ImplementationType)?.Assembly))))
        {
            // Failures are collected rather than thrown, so one run lists every broken
            // registration as type name, key and message.
            try
            {
                _ = registration.IsKeyedService
                    ? scope.ServiceProvider.GetRequiredKeyedService(registration.ServiceType, registration.ServiceKey)
                    : scope.ServiceProvider.GetRequiredService(registration.ServiceType);
            }
            catch (Exception ex)
            {
                failures.Add($"{registration.ServiceType.Name} {registration.ServiceKey}: {ex.Message}");
            }
        }

        Assert.Empty(failures);
        // Also pins that some registration has an implementation named
        // RetryDownloadInfoCommandHandler.
        Assert.Contains(service.Registrations, r => r.ImplementationType?.Name == "RetryDownloadInfoCommandHandler");
    }

    /// <summary>
    /// Each row holds the vendor, the payload file name under Data/Webhooks without .json, and the
    /// expected repository id, repository name, reference and user name.
    /// </summary>
    public static TheoryData<string, string, string, string, string, string?> Webhooks => new()
    {
        // Bitbucket ids are the repository's own (base64), not combined with the storage name.
        { "Bitbucket", "bitbucket-cloud-push", "team_name/repo_name".EncodeToBase64(), "team_name/repo_name", "main", "alice" },
        { "Bitbucket", "bitbucket-dc-refs_changed", "projects/PROJ/repository".EncodeToBase64(), "PROJ/repository", "master", "alice" },
        { "Bitbucket", "bitbucket-dc-pr_opened", "projects/PROJ/repository".EncodeToBase64(), "PROJ/repository", "a-branch", "alice" },
    };

    [Theory]
    [MemberData(nameof(Webhooks))]
    public async Task A_webhook_gives_the_repository_and_reference_to_scan(string vendor, string payload, string repositoryId,
        string repositoryName, string reference, string? userName)
    {
        // The storage name and user are fixed in the request, so the expected user alice in every
        // row is the one sent; the payload is read from the test output folder.
        var response = await service.Bus("ExtractScanMetadata", vendor, new
        {
            storageVendor = vendor,
            storageName = "storage",
            userInfo = new { userName = "alice" },
            payload = await System.IO.File.ReadAllTextAsync(Path.Combine(AppContext.BaseDirectory, "Data", "Webhooks", payload + ".json"))
        });
        // Web defaults give camelCase names, and the string enum converter is needed because the
        // service writes enums such as Result as names, as the "Error" string in the first test
        // shows.
        var metadata = await response.Content.ReadFromJsonAsync<ExtractScanMetadataResponse>(new JsonSerializerOptions(JsonSerializerDefaults.Web)
        {
            Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter() }
        });

        Assert.Equal(RpcResponse.ResultType.Success, metadata!.Result);
        Assert.Equal((repositoryId, repositoryName, reference, userName),
            (metadata.RepositoryId, metadata.RepositoryName, metadata.ReferenceName, metadata.Username));
        // Webhook scans must describe file storage content.
        Assert.Equal(StorageContentType.Files, metadata.StorageType);
    }

    /// <summary>
    /// Each row gives a protocol, the credentials JSON of an existing storage, and a second value
    /// that must not match. For most rows that value is credentials differing in one field: token,
    /// domain, user name, email or credentials type. For Azure DevOps it is a different storage
    /// name.
    /// </summary>
    public static TheoryData<ProtocolType, string, string> Storages => new()
    {
        { ProtocolType.GitHub, """{"CredentialsType":0,"Domain":"https://ghe.local","Secret":{"AccessToken":"t"}}""", """{"CredentialsType":0,"Domain":"https://ghe.local","Secret":{"AccessToken":"u"}}""" },
        { ProtocolType.GitLab, """{"CredentialsType":1,"Domain":"https://gitlab.local","Secret":{"AccessToken":"t"}}""", """{"CredentialsType":1,"Domain":"https://other.local","Secret":{"AccessToken":"t"}}""" },
        { ProtocolType.Svn, """{"CredentialsType":0,"Domain":"http://svn.local/repo","Username":"u","Secret":{"Password":"p"}}""", """{"CredentialsType":0,"Domain":"http://svn.local/repo","Username":"v","Secret":{"Password":"p"}}""" },
        { ProtocolType.Bitbucket, """{"CredentialsType":4,"Email":"a@b.c","Secret":{"ApiToken":"t"}}""", """{"CredentialsType":4,"Email":"d@b.c","Secret":{"ApiToken":"t"}}""" },
        { ProtocolType.Bitbucket, """{"CredentialsType":5,"Domain":"https://bitbucket.local/","Secret":{"AccessToken":"t"}}""", """{"CredentialsType":4,"Email":"a@b.c","Secret":{"ApiToken":"t"}}""" },
        // Azure DevOps storages are told apart by name (ignoring case) and type alone.
        { ProtocolType.AzureDevOps, """{"CredentialsType":1,"Organization":"org","Secret":{"AccessToken":"t"}}""", "other name" },
        { ProtocolType.Gitea, """{"CredentialsType":1,"Domain":"https://gitea.local","Secret":{"AccessToken":"t"}}""", """{"CredentialsType":1,"Domain":"https://gitea.local","Secret":{"AccessToken":"u"}}""" },
    };

    [Theory]
    [MemberData(nameof(Storages))]
    public void A_storage_has_the_same_location_as_one_with_equal_credentials_only(ProtocolType protocol, string credentials, string other)
    {
        // Resolved from the running host, so the comparer is the one Program registers.
        var comparer = service.Services.GetRequiredService<IServiceEqualityComparer>();
        // The existing storage is named "name"; a candidate named "NAME" with identical
        // credentials must match, so names compare without case.
        List<StorageMessage> existing = [Storage(protocol, "name", credentials)];

        Assert.True(comparer.HasSameLocation(Storage(protocol, "NAME", credentials), existing));
        // A value starting with '{' is read as other credentials under the same name; otherwise it
        // is a different name with the same credentials, which is how the Azure DevOps row
        // differs.
        Assert.False(comparer.HasSameLocation(other.StartsWith('{') ? Storage(protocol, "NAME", other) : Storage(protocol, other, credentials), existing));
    }

    /// <summary>
    /// Builds the storage message for the protocol; the credentials must deserialize for that
    /// protocol, or the assertion fails the calling test.
    /// </summary>
    private StorageMessage Storage(ProtocolType protocol, string name, string credentialsJson)
    {
        Assert.True(service.Services.GetRequiredService<ICredentialsDeserializer>().TryDeserializeCredentials(credentialsJson, protocol, out var credentials));
        var storageType = new StorageTypeMessage(protocol);
        // Any protocol not listed, which among the rows above is only Gitea, becomes a Gitea
        // storage message.
        return protocol switch
        {
            ProtocolType.GitHub => new GitHubStorageMessage { Name = name, StorageType = storageType, StorageCredentials = credentials },
            ProtocolType.GitLab => new GitLabStorageMessage { Name = name, StorageType = storageType, StorageCredentials = credentials },
            ProtocolType.Svn => new SvnStorageMessage { Name = name, StorageType = storageType, StorageCredentials = credentials },
            ProtocolType.Bitbucket => new BitbucketStorageMessage { Name = name, StorageType = storageType, StorageCredentials = credentials },
            ProtocolType.AzureDevOps => new AzureDevOpsStorageMessage { Name = name, StorageType = storageType, StorageCredentials = credentials },
            _ => new GiteaStorageMessage { Name = name, StorageType = storageType, StorageCredentials = credentials }
        };
    }

    [Fact]
    public void The_discovery_follows_the_protocol_and_its_configured_strategy()
    {
        (ProtocolType Protocol, string? Variable, string? Strategy, Type? Discovery)[] cases =
        [
            (ProtocolType.GitLab, "GITLAB_DISCOVERY_STRATEGY", null, typeof(GitLabRepositoryArchiveExtractionDiscovery)),
            (ProtocolType.GitLab, "GITLAB_DISCOVERY_STRATEGY", "FullRepositoryDownload", typeof(GitLabRepositoryArchiveDiscovery)),
            (ProtocolType.GitLab, "GITLAB_DISCOVERY_STRATEGY", "Regular", null),
            (ProtocolType.Svn, "SVN_DISCOVERY_STRATEGY", null, typeof(SvnRegularDiscovery)),
            (ProtocolType.Svn, "SVN_DISCOVERY_STRATEGY", "ArchiveExtraction", null),
            (ProtocolType.Bitbucket, "BITBUCKET_DISCOVERY_STRATEGY", null, typeof(BitbucketArchiveExtractionDiscovery)),
            (ProtocolType.Bitbucket, "BITBUCKET_DISCOVERY_STRATEGY", "FullRepositoryDownload", typeof(BitbucketRepositoryArchiveDiscovery)),
            (ProtocolType.Bitbucket, "BITBUCKET_DISCOVERY_STRATEGY", "Regular", null),
            (ProtocolType.GitHub, null, null, typeof(GitHubRegularDiscovery)),
            (ProtocolType.AzureDevOps, null, null, typeof(AzureDevOpsArchiveExtractionDiscovery)),
            (ProtocolType.Gitea, null, null, typeof(GiteaArchiveExtractionDiscovery)),
            (ProtocolType.LocalFolder, null, null, null),
        ];

        // A case gives the protocol, environment variable, strategy value and expected discovery
        // type. A null type means creation must throw DiscoveryException, and a null variable
        // leaves the environment untouched.
        foreach (var (protocol, variable, strategy, discovery) in cases)
        {
            var information = new DiscoveryInformation { StorageProtocolType = protocol };
            // The factory is constructed while the variable is set, and the variable is restored
            // before CreateDiscoveryStrategy runs, so each case only tells strategies apart
            // through what the factory reads during construction.
            var factory = WithEnvironment(variable, strategy, () => new DiscoveryFactory(service.Services));
            if (discovery is null)
            {
                Assert.Throws<DiscoveryException>(() => factory.CreateDiscoveryStrategy(new ScanTypeMessage(), information));
            }
            else
            {
                Assert.IsType(discovery, factory.CreateDiscoveryStrategy(new ScanTypeMessage(), information));
            }
        }

        // With an empty provider the GitHub discovery type cannot be resolved, and the factory
        // reports that as a DiscoveryException naming the type.
        var unregistered = new DiscoveryFactory(new ServiceCollection().BuildServiceProvider());
        var error = Assert.Throws<DiscoveryException>(() => unregistered.CreateDiscoveryStrategy(new ScanTypeMessage(), new DiscoveryInformation { StorageProtocolType = ProtocolType.GitHub }));
        Assert.Equal("Failed to instantiate discovery of type GitHubRegularDiscovery", error.Message);
    }

    [Fact]
    public async Task Soft_delete_of_an_archive_skips_the_entries_the_repository_reports_clean()
    {
        // One blocked archive holds three entries: d1 and d2 are blocked, d3 is not. The
        // repository reports d2 and d3 as clean, so of the blocked entries only d1, src/evil.js,
        // is left to delete.
        var remediation = new RecordedRemediation([ScannedFile("archive", "repository.tar.gz", "Infected")])
        {
            ArchiveEntries =
            [
                new FilesInArchive { DataId = "d1", DisplayName = "src/evil.js", ProcessInfo = new ScanProcessInfo { BlockedReason = "Infected" } },
                new FilesInArchive { DataId = "d2", DisplayName = "src/cleared.js", ProcessInfo = new ScanProcessInfo { BlockedReason = "Infected" } },
                new FilesInArchive { DataId = "d3", DisplayName = "src/fine.js" }
            ],
            CleanDataIds = ["d2", "d3"]
        };

        // Runs the GitLab pipeline with its discovery strategy set to full repository download,
        // restoring the previous value afterwards.
        await WithEnvironmentAsync("GITLAB_DISCOVERY_STRATEGY", "FullRepositoryDownload", () => remediation.Run("GitLab"));

        Assert.Equal(["src/evil.js"], remediation.Deleted);
    }

    [Fact]
    public async Task Soft_delete_deletes_nothing_without_files_or_credentials_for_the_protocol_and_refuses_an_unknown_protocol()
    {
        // A blocked file in repository "15" at revision "rev", as ScannedFile sets.
        var blocked = ScannedFile("f1", "proj-main-0123/bad.js", "Infected");
        var withoutFiles = new RecordedRemediation([]);
        var withoutCredentials = new RecordedRemediation([blocked]);

        // The lower-case protocol name is accepted without error, and with no files nothing is
        // deleted.
        await withoutFiles.Run("gitlab");
        // The account holds GitLab credentials, which an Svn run does not use to delete, so the
        // deleted list stays empty.
        await withoutCredentials.Run("Svn");
        // A protocol name that is not a ProtocolType makes the pipeline throw ArgumentException.
        await Assert.ThrowsAsync<ArgumentException>(() => new RecordedRemediation([blocked]).Run("Perforce"));

        // A scan without files stops before the storage and its account are looked up.
        Assert.False(withoutFiles.AccountRead);
        Assert.Empty(withoutCredentials.Deleted);
    }

    [Fact]
    public async Task A_bundle_of_a_reference_pushes_to_another_repository_and_a_bad_url_or_reference_fails()
    {
        // A unique temp folder holds both bare repositories and a working clone; the finally
        // deletes it even when an assertion fails.
        var root = Directory.CreateTempSubdirectory("bundle-test").FullName;
        try
        {
            var source = Path.Combine(root, "source.git");
            var target = Path.Combine(root, "target.git");
            // Two bare repositories start on main: source gets one commit through the clone, and
            // target starts empty.
            VcsFixture.Git(root, "init", "--quiet", "--bare", "-b", "main", source);
            VcsFixture.Git(root, "init", "--quiet", "--bare", "-b", "main", target);
            VcsFixture.Git(root, "clone", "--quiet", source, "work");
            await System.IO.File.WriteAllTextAsync(Path.Combine(root, "work", "a.txt"), "a");
            VcsFixture.Git(Path.Combine(root, "work"), "add", ".");
            // The identity is passed with -c so the commit does not depend on the machine's git
            // configuration.
            VcsFixture.Git(Path.Combine(root, "work"), "-c", "user.name=t", "-c", "user.email=t@t", "commit", "--quiet", "-m", "one");
            VcsFixture.Git(Path.Combine(root, "work"), "push", "--quiet", "origin", "main");
            var git = service.Services.GetRequiredService<IGitCliClient>();
            // CreateBundle writes progress lines to this channel and must complete it, as the
            // TryWrite check below proves.
            var progress = Channel.CreateUnbounded<string>();

            // Bundles main of source, reached by file URL, with no depth limit.
            var bundle = await git.CreateBundle("file://" + source, "main", depth: null, progress.Writer, CancellationToken.None);
            // Pushes the bundle into target under the reference copy, with no bearer token for the
            // local path.
            await git.PushBundle(bundle.BundlePath, target, "main", "copy", bearerToken: null, CancellationToken.None);
            await git.CleanupBundle(bundle, CancellationToken.None);

            // The progress channel is completed, so its reader ends.
            Assert.False(progress.Writer.TryWrite(""));
            // Running rev-parse on main in source and on copy in target must give the same output,
            // so the bundle carried the commit unchanged.
            Assert.Equal(VcsFixture.Git(source, "rev-parse", "main"), VcsFixture.Git(target, "rev-parse", "copy"));
            // CleanupBundle must remove the bundle file.
            Assert.False(System.IO.File.Exists(bundle.BundlePath));

            // A bad URL or an unknown reference fails the clone, and still completes the channel.
            foreach (var (url, reference) in new[] { ("file://" + Path.Combine(root, "missing.git"), "main"), ("file://" + source, "unknown") })
            {
                var failed = Channel.CreateUnbounded<string>();
                // A missing repository and an unknown reference both surface as
                // InvalidOperationException.
                await Assert.ThrowsAsync<InvalidOperationException>(() => git.CreateBundle(url, reference, depth: null, failed.Writer, CancellationToken.None));
                Assert.False(failed.Writer.TryWrite(""));
            }
        }
        finally
        {
            Directory.Delete(root, recursive: true);
        }
    }

    [Fact]
    public async Task A_bundle_of_a_protocol_without_an_integration_client_is_not_supported()
    {
        // The global:: prefix is needed because inside namespace Jalridex.Mddso.SourceCode.Tests a
        // bare Mddso would resolve to Jalridex.Mddso.
        var strategy = service.Services.GetRequiredService<global::Mddso.Common.Services.Interfaces.ServiceSpecific.Strategies.IFileTransferStrategy>();
        var request = new mddso.common.grpc.FileDownloadRequest
        {
            RepositoryBundleDownloadRequest = new mddso.common.grpc.RepositoryBundleDownloadRequest
            {
                ProtocolType = (int)ProtocolType.Gitea, Reference = "main", RepositoryId = MetadataHelper.GenerateRepositoryId("storage", "1"),
                Credentials = """{"CredentialsType":1,"Domain":"https://gitea.local","Secret":{"AccessToken":"t"}}"""
            }
        };

        // A Gitea bundle request with valid credentials is refused with NotSupportedException.
        await Assert.ThrowsAsync<NotSupportedException>(() => strategy.GetFileTransfer(request, 1024, CancellationToken.None));
    }

    [Fact]
    public void Git_clone_progress_gives_the_bytes_received_and_the_estimated_total()
    {
        // Expected bytes are the MiB figure times 1048576, truncated, so 1.20 gives 1258291; the
        // total is that divided by 45%, 1258291 / 0.45 = 2796202 after truncation.
        Assert.Equal(new GitCloneProgress(1258291, 2796202), GitProgressParser.TryParse("Receiving objects:  45% (450/1000), 1.20 MiB | 2.00 MiB/s"));
        // At 100% the estimate equals the bytes received: 3.41 × 1048576 = 3575644.
        Assert.Equal(new GitCloneProgress(3575644, 3575644), GitProgressParser.TryParse("Receiving objects: 100% (1234/1234), 3.41 MiB | 5.10 MiB/s, done."));
        // A progress line with no byte amount yields null.
        Assert.Null(GitProgressParser.TryParse("Receiving objects: 100% (6/6), done."));
    }

    /// <summary>
    /// Sets the variable, runs action, and puts the previous value back even if action throws; a
    /// null variable runs action with the environment untouched.
    /// </summary>
    private static T WithEnvironment<T>(string? variable, string? value, Func<T> action)
    {
        if (variable is null)
        {
            return action();
        }

        var before = Environment.GetEnvironmentVariable(variable);
        Environment.SetEnvironmentVariable(variable, value);
        try
        {
            return action();
        }
        finally
        {
            // If the variable was absent, before is null, and setting null removes it again.
            Environment.SetEnvironmentVariable(variable, before);
        }
    }

    /// <summary>
    /// The asynchronous form; the restore waits for the awaited action, so the variable stays set
    /// for the whole asynchronous run.
    /// </summary>
    private static async Task WithEnvironmentAsync(string variable, string? value, Func<Task> action)
    {
        var before = Environment.GetEnvironmentVariable(variable);
        Environment.SetEnvironmentVariable(variable, value);
        try
        {
            await action();
        }
        finally
        {
            Environment.SetEnvironmentVariable(variable, before);
        }
    }

    /// <summary>
    /// Builds a file record whose scan result JSON carries ProcessInfo.BlockedReason and whose name
    /// is the last path segment. It sits in repository "15" at revision "rev", matching the
    /// repository id that Run generates from "storage" and "15".
    /// </summary>
    private static File ScannedFile(string id, string path, string blockedReason) => new()
    {
        Id = id,
        Name = Path.GetFileName(path),
        Path = path,
        ScanResult = new FileScanResult { CoreScanResult = JsonSerializer.Serialize(new { ProcessInfo = new { BlockedReason = blockedReason } }) },
        ProductRecordMetadata = new ProductRecordMetadata { RepoNativeId = "15", RecordRevisionId = "rev" }
    };

    /// <summary>
    /// The soft-delete pipeline of Program's registrations, with the platform's data, the audit
    /// log and the host's file deletion recorded here: one GitLab storage whose workflow
    /// soft-deletes blocked files only.
    /// </summary>
    private sealed class RecordedRemediation(List<File> files) : IWorkflowRepository, IFileRepository, IReadCachedProvider<AccountDto>, IAuditLogger, ISoftDeleteFileHandler
    {
        /// <summary>
        /// ArchiveEntries feed the detailed scan result that PlatformAnswers returns; CleanDataIds
        /// is what the blocked-ids query returns.
        /// </summary>
        public List<FilesInArchive> ArchiveEntries { get; init; } = [];
        public List<string> CleanDataIds { get; init; } = [];
        /// <summary>
        /// Holds the paths passed to Handle, in call order.
        /// </summary>
        public List<string> Deleted { get; } = [];
        /// <summary>
        /// True once the account lookup has run, and never reset.
        /// </summary>
        public bool AccountRead { get; private set; }

        public async Task Run(string protocol)
        {
            // Each run builds a fresh provider from Program's registrations and then registers
            // this instance. Single-service resolution takes the last registration, so these
            // replace Program's own.
            var services = Program.AddService(new ServiceCollection());
            services.AddSingleton<IWorkflowRepository>(this).AddSingleton<IFileRepository>(this).AddSingleton<IReadCachedProvider<AccountDto>>(this)
                .AddSingleton<IAuditLogger>(this).AddSingleton<ISoftDeleteFileHandler>(this).AddSingleton<IStorageEventBusService>(new PlatformAnswers(this));
            // The await using disposes the provider and its disposable services when Run returns.
            await using var provider = services.BuildServiceProvider();

            // The scan points at storage "storage", workflow "workflow", reference main and a
            // repository id generated from "storage" and "15"; only the protocol varies between
            // runs.
            await provider.GetRequiredService<ISoftDeleteFilesPipelineHandler>().Handle(new DeleteFilesPipelineCommandRequest
            {
                Scan = new ScanCompositeBase.ScanComposite
                {
                    Id = "scan",
                    StorageId = "storage",
                    ScanExtProps = new AdditionalProperties
                    {
                        WorkflowId = "workflow", ProtocolType = protocol, RepositoryReference = "main",
                        RepositoryId = MetadataHelper.GenerateRepositoryId("storage", "15")
                    }
                }
            });
        }

        /// <summary>
        /// Every workflow id gets a workflow whose source-code remediation soft-deletes blocked
        /// files and sets no other action.
        /// </summary>
        Task<Workflow?> IWorkflowRepository.GetById(string workflowId, CancellationToken cancellationToken) =>
            Task.FromResult<Workflow?>(new Workflow
            {
                Id = workflowId,
                FileRemediations = new WorkflowFileRemediations { SourceCode = new SourceCodeFileRemediations { Blocked = new FileRemediationActions { SoftDelete = true } } }
            });

        /// <summary>
        /// Every account id gets GitLab personal-token credentials, and the flag lets a test tell
        /// whether the lookup happened.
        /// </summary>
        Task<AccountDto?> IReadCachedProvider<AccountDto>.GetById(string id, CancellationToken cancellationToken)
        {
            AccountRead = true;
            return Task.FromResult<AccountDto?>(new AccountDto { Credentials = """{"CredentialsType":1,"Domain":"https://gitlab.local","Secret":{"AccessToken":"t"}}""" });
        }

        /// <summary>
        /// Returns the same list for any scan id.
        /// </summary>
        public Task<List<File>> GetFilesByScanId(string scanId, CancellationToken cancellationToken) => Task.FromResult(files);

        /// <summary>
        /// Ignores its filters and returns CleanDataIds, the entries the repository reports as
        /// clean.
        /// </summary>
        public Task<DataIdsResult> GetDataIdsInBlockedFilesFiltered(string repoNativeId, string recordRevisionId,
            IEnumerable<string>? blockedReasons, bool virusFound, bool onlyFindings) =>
            Task.FromResult(new DataIdsResult { DataIds = CleanDataIds });

        /// <summary>
        /// Audit entries are discarded.
        /// </summary>
        public Task Log(LogLevel logLevel, LogType logType, string? userName, string message, CancellationToken cancellationToken) => Task.CompletedTask;

        /// <summary>
        /// Requires GitLab personal-token credentials, so a delete only passes with the account's
        /// GitLab credentials; it then records the path and reports success.
        /// </summary>
        public Task<RpcResponse> Handle(DeleteFileCommandRequest request, CancellationToken cancellationToken = default)
        {
            Assert.IsType<GitLabPersonalTokenCredentialsMessage>(request.Credentials);
            Deleted.Add(request.Path);
            return Task.FromResult(new RpcResponse { Result = RpcResponse.ResultType.Success });
        }

        private sealed class PlatformAnswers(RecordedRemediation remediation) : IStorageEventBusService
        {
            /// <summary>
            /// Every RPC gets the same storage row, with Id "storage" and AccountId "account". The
            /// cast only succeeds when TResponse is StorageDbQueryRpcResponse or a type it derives
            /// from; any other throws InvalidCastException.
            /// </summary>
            public Task<TResponse> PublishRpc<TRequest, TResponse>(TRequest request, CancellationToken cancellationToken) =>
                Task.FromResult((TResponse)(object)new StorageDbQueryRpcResponse
                {
                    Result = RpcResponse.ResultType.Success,
                    Content = new JsonObject { ["Id"] = "storage", ["AccountId"] = "account" }
                });

            /// <summary>
            /// Whatever the filters, the detailed result lists ArchiveEntries as the archive's
            /// files.
            /// </summary>
            public Task<DetailedScanResultResponse> GetDetailedScanResult(string tenantId, string? repoNativeId, string? recordRevisionId,
                string? containerName, bool onlyFindings) =>
                Task.FromResult(new DetailedScanResultResponse
                {
                    Result = RpcResponse.ResultType.Success,
                    DetailedScanResult = new DetailedScanResult { AvDetailedResult = new AvDetailedResult { FilesInArchive = remediation.ArchiveEntries } }
                });

            /// <summary>
            /// This and the remaining subscribe and publish members throw NotSupportedException, so
            /// any call to them during a run fails it.
            /// </summary>
            public Task SubscribeToRequestDownloadObjectInformationRpcEvent(Func<GenerateDownloadObjectInformationRpcEvent, CancellationToken, Task<GenerateObjectDownloadInformationRpcResponse>> handler,
                ProtocolType protocolType, CancellationToken cancellationToken) => throw new NotSupportedException();

            public Task SubscribeToRequestDeleteFilesRemediationEvent(Func<RequestDeleteFilesRemediationEvent, CancellationToken, Task> handler,
                ProtocolType protocolType, CancellationToken cancellationToken) => throw new NotSupportedException();

            public Task PublishObjectDiscoveryFinishedEvent(ObjectDiscoveryFinishedEvent objectDiscoveryFinishedEvent, CancellationToken cancellationToken) =>
                throw new NotSupportedException();

            public Task SubscribeToExtractScanMetadataRequestEvent(Func<ExtractScanMetadataRequest, CancellationToken, Task<ExtractScanMetadataResponse>> handler,
                VendorType vendorType, CancellationToken cancellationToken) => throw new NotSupportedException();

            public Task SubscribeToGetWebhookEventTypesRequestEvent(Func<GetWebhookEventTypesRequest, CancellationToken, Task<GetWebhookEventTypesResponse>> handler,
                VendorType vendorType, CancellationToken cancellationToken) => throw new NotSupportedException();
        }
    }
}
