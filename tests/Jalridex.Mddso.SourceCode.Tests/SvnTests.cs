/*
 * Exercises the Subversion integration at three levels: parsing a WebDAV PROPFIND multistatus
 * answer into entries, enumerating references through the strategy over a canned answer, and
 * running the connection check and reference listing against a real server started by shell
 * scripts. Entry and MultiStatus build the XML bodies the first two tests feed in. FixedSvnClient
 * returns one fixed body and records the path it was asked for. The live test needs bash and the
 * stubs/svn scripts located by FindScripts, and its finally block always stops the server and
 * deletes the temporary folder.
 */
using System.Diagnostics;
using jalridex.mdss.eventbus.common;
using Jalridex.Mddso.SourceCode.Clients.Svn;
using Jalridex.Mddso.SourceCode.Handlers.Svn;
using Jalridex.Mddso.SourceCode.Helpers.Svn;
using Jalridex.Mddso.SourceCode.Models.Svn;
using Mddso.Common.Events;
using Mddso.Common.Helpers;
using Mddso.Common.Mediator.Integrations.Discovery.EnumerateReferences;
using Mddso.Common.Models;
using Mddso.Common.Models.Pagination;
using Mddso.Common.Services.Interfaces.ServiceSpecific.Strategies;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;

namespace Jalridex.Mddso.SourceCode.Tests;

public class SvnTests
{
    /// <summary>
    /// The lp1 and lp2 prefixes are declared on each response element, not on the root, so the
    /// parser has to resolve them per element.
    /// </summary>
    private const string Namespaces =
        "xmlns:lp1=\"DAV:\" xmlns:lp2=\"http://subversion.tigris.org/xmlns/dav/\"";

    // One entry of a PROPFIND answer as mod_dav_svn writes it: prefixes declared per response.
    private static string Entry(string href, string relativePath, long? size = null) => $"""
        <D:response {Namespaces}><D:href>{href}</D:href><D:propstat><D:prop>
        <lp1:resourcetype>{(size is null ? "<D:collection/>" : "")}</lp1:resourcetype>
        {(size is null ? "" : $"<lp1:getcontentlength>{size}</lp1:getcontentlength>")}
        <lp1:creationdate>2024-05-06T07:08:09.123456Z</lp1:creationdate>
        <lp1:getlastmodified>Mon, 06 May 2024 07:08:09 GMT</lp1:getlastmodified>
        <lp1:checked-in><D:href>/!svn/ver/3/{relativePath}</D:href></lp1:checked-in>
        <lp2:baseline-relative-path>{relativePath}</lp2:baseline-relative-path>
        </D:prop><D:status>HTTP/1.1 200 OK</D:status></D:propstat></D:response>
        """;

    /// <summary>
    /// Only the D prefix is declared on the root element.
    /// </summary>
    private static string MultiStatus(params string[] entries) =>
        $"<?xml version=\"1.0\" encoding=\"utf-8\"?><D:multistatus xmlns:D=\"DAV:\">{string.Concat(entries)}</D:multistatus>";

    [Fact]
    public void Propfind_answer_becomes_entries_without_the_requested_folder()
    {
        // The first entry is the requested folder itself and is expected to be dropped. An entry
        // without a size becomes a collection. The file's href is URL-encoded while its
        // baseline-relative-path carries the plain name.
        var xml = MultiStatus(
            Entry("/svn/repo/projA/trunk/", "projA/trunk"),
            Entry("/svn/repo/projA/trunk/src/", "projA/trunk/src"),
            Entry("/svn/repo/projA/trunk/read%20me.txt", "projA/trunk/read me.txt", 42));

        // The parser is given no client, because parsing works on the XML string alone.
        var files = new SvnPaginationHelper(null!, NullLogger<SvnPaginationHelper>.Instance)
            .ParseSvnFilesFromMultiStatusResponse(xml, "projA/trunk");

        Assert.Collection(files,
            folder =>
            {
                // The expected Path is the baseline-relative-path with a leading slash, and Name
                // is its last segment.
                Assert.Equal(("src", "/projA/trunk/src"), (folder.Name, folder.Path));
                Assert.Null(folder.Size);
            },
            file =>
            {
                Assert.Equal(("read me.txt", "/projA/trunk/read me.txt", 42L), (file.Name, file.Path, file.Size!.Value));
                // creationdate keeps its fraction down to the microsecond, while getlastmodified
                // is in RFC 1123 form with whole seconds only.
                Assert.Equal(new DateTime(2024, 5, 6, 7, 8, 9, 123, 456, DateTimeKind.Utc), file.CreatedAt);
                Assert.Equal(new DateTime(2024, 5, 6, 7, 8, 9, DateTimeKind.Utc), file.LastModified);
            });
    }

    [Fact]
    public async Task References_are_the_folders_of_the_repository_searched_and_paged()
    {
        // Repository served at the URL root, so every href starts with the project's path.
        var client = new FixedSvnClient(MultiStatus(
            Entry("/projA/", "projA"),
            Entry("/projA/trunk/", "projA/trunk"),
            Entry("/projA/release-2/", "projA/release-2"),
            Entry("/projA/branches/", "projA/branches"),
            Entry("/projA/release-1/", "projA/release-1")));
        var strategy = new SvnEnumerateReferencesStrategy(client, NullLogger<SvnEnumerateReferencesStrategy>.Instance);

        // Of the five entries, the project folder itself is dropped and only release-1 and
        // release-2 match "RELEASE" regardless of case, so TotalReferences is 2 while the page
        // chosen by Pagination(1, 2) holds only release-2.
        var response = await strategy.EnumerateReferences(ReferencesRequest("/projA", "RELEASE", new Pagination(1, 2)),
            Credentials("http://svn.test/", "secret"), CancellationToken.None);

        // The native id "/projA" reaches the client without its leading slash and with a trailing
        // slash.
        Assert.Equal("projA/", client.RequestedPath);
        Assert.Equal(RpcResponse.ResultType.Success, response.Result);
        Assert.Equal(new[] { "release-2" }, response.References);
        Assert.Equal(2u, response.TotalReferences);
    }

    [Fact]
    public async Task Test_connection_and_references_run_against_a_real_subversion_server()
    {
        var scripts = FindScripts();
        var port = LoopbackHost.FreePort();
        var work = Path.Combine(Path.GetTempPath(), "svn-test-" + Guid.NewGuid().ToString("N"));
        var source = Path.Combine(work, "source");
        Directory.CreateDirectory(Path.Combine(source, "docs"));
        await File.WriteAllTextAsync(Path.Combine(source, "readme.txt"), "hello");
        await File.WriteAllTextAsync(Path.Combine(source, "docs", "guide.txt"), "guide");
        // Arguments go to start.sh in order: source tree, port, server folder, user name and
        // password. The server is started before the try, so the finally only runs once start.sh
        // has succeeded.
        Run(Path.Combine(scripts, "start.sh"), source, port.ToString(), Path.Combine(work, "server"), "alice", "s3cret");
        try
        {
            var domain = $"http://127.0.0.1:{port}/";
            // Strategies are resolved from the same registrations the program uses, keyed by
            // ProtocolType.Svn.
            using var provider = Program.AddService(new ServiceCollection()).BuildServiceProvider();
            var testConnection = provider.GetRequiredKeyedService<ITestConnectionStrategy>(ProtocolType.Svn);
            var references = provider.GetRequiredKeyedService<IEnumerateReferencesStrategy>(ProtocolType.Svn);

            var right = await testConnection.TestConnection(
                new TestConnectionCommandRequest { Service = "svn", Credentials = Credentials(domain, "s3cret") }, CancellationToken.None);
            // A wrong password is expected to come back as a Failure result rather than an
            // exception.
            var wrong = await testConnection.TestConnection(
                new TestConnectionCommandRequest { Service = "svn", Credentials = Credentials(domain, "wrong") }, CancellationToken.None);
            var root = await references.EnumerateReferences(ReferencesRequest("/", null, null),
                Credentials(domain, "s3cret"), CancellationToken.None);

            Assert.Equal(RpcResponse.ResultType.Success, right.Result);
            Assert.Equal(RpcResponse.ResultType.Failure, wrong.Result);
            Assert.Equal(RpcResponse.ResultType.Success, root.Result);
            // The root listing must be exactly these three folders in this order, with no files.
            Assert.Equal(new[] { "branches", "tags", "trunk" }, root.References);
        }
        finally
        {
            Run(Path.Combine(scripts, "stop.sh"), Path.Combine(work, "server"));
            Directory.Delete(work, true);
        }
    }

    private static SvnBasicAuthCredentialsMessage Credentials(string domain, string password) =>
        new("alice", domain, new SvnBasicAuthSecret(password));

    /// <summary>
    /// The repository id is built from a connection name and the native id, which the strategy
    /// turns back into the path it requests.
    /// </summary>
    private static EnumerateRepositositoryReferencesQueryRequest ReferencesRequest(string nativeId, string? search, Pagination? pagination) =>
        new()
        {
            EnumerateRepositoryReferencesEvent = new EnumerateRepositoryReferencesEvent
            {
                RepositoryId = MetadataHelper.GenerateRepositoryId("svn-connection", nativeId),
                Search = search,
                Pagination = pagination
            }
        };

    private static string FindScripts()
    {
        // Walks up from the output folder through each parent until one contains
        // stubs/svn/start.sh.
        for (var folder = new DirectoryInfo(AppContext.BaseDirectory); folder is not null; folder = folder.Parent)
        {
            var scripts = Path.Combine(folder.FullName, "stubs", "svn");
            if (File.Exists(Path.Combine(scripts, "start.sh")))
            {
                return scripts;
            }
        }

        throw new FileNotFoundException("stubs/svn/start.sh not found above " + AppContext.BaseDirectory);
    }

    private static void Run(string script, params string[] arguments)
    {
        var start = new ProcessStartInfo("bash") { RedirectStandardOutput = true, RedirectStandardError = true };
        start.ArgumentList.Add(script);
        foreach (var argument in arguments)
        {
            start.ArgumentList.Add(argument);
        }

        using var process = Process.Start(start)!;
        // Standard error is read asynchronously while standard output is read to the end, so a
        // full pipe cannot stall the script.
        var error = process.StandardError.ReadToEndAsync();
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        // On a nonzero exit, the assertion message carries the script name, the exit code and both
        // outputs.
        Assert.True(process.ExitCode == 0, $"{Path.GetFileName(script)} failed ({process.ExitCode}): {output}{error.Result}");
    }

    /// <summary>
    /// Stands in for the HTTP client: every PROPFIND returns the same answer, and the last path
    /// asked for is kept for assertions.
    /// </summary>
    private sealed class FixedSvnClient(string answer) : ISvnClient
    {
        public string? RequestedPath { get; private set; }

        public Task<string> SendPropFindRequest(SvnCredentialsMessage credentials, string path, CancellationToken cancellationToken = default)
        {
            RequestedPath = path;
            return Task.FromResult(answer);
        }

        /// <summary>
        /// Throws so that any use of the connection check in the reference tests fails loudly.
        /// </summary>
        public Task<bool> CheckConnection(SvnCredentialsMessage credentials, CancellationToken cancellationToken = default) =>
            throw new NotSupportedException();
    }
}
