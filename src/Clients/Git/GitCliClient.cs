using Microsoft.Extensions.Logging;

using System.Globalization;
using System.Threading.Channels;

namespace Jalridex.Mddso.SourceCode.Clients.Git;

public sealed class GitCliClient : IGitCliClient
{
    // Every bundle and every push gets its own folder under this one, so only folders made here
    // are ever deleted.
    private static readonly string WorkRoot = Path.Combine(Path.GetTempPath(), "mddso-git-bundles");

    private readonly IGitProcessRunner _processRunner;
    private readonly ILogger<GitCliClient> _logger;

    public GitCliClient(IGitProcessRunner processRunner, ILogger<GitCliClient> logger)
    {
        _processRunner = processRunner;
        _logger = logger;
    }

    /// <summary>
    /// The clone is bare and holds only the reference, so the bundle holds only that reference. The
    /// clone is removed once the bundle is written; on failure the whole folder is removed.
    /// </summary>
    public async Task<GitBundleInfo> CreateBundle(
        string repositoryUrl,
        string reference,
        int? depth,
        ChannelWriter<string> progress,
        CancellationToken cancellationToken)
    {
        var id = Guid.NewGuid().ToString("N");
        var workDirectory = Path.Combine(WorkRoot, id);
        var cloneDirectory = Path.Combine(workDirectory, "repository.git");
        var bundlePath = Path.Combine(workDirectory, $"{id}.bundle");

        try
        {
            Directory.CreateDirectory(workDirectory);

            List<string> cloneArguments = ["clone", "--bare", "--single-branch", "--branch", reference, "--progress"];
            if (depth is not null)
            {
                cloneArguments.AddRange(["--depth", depth.Value.ToString(CultureInfo.InvariantCulture)]);
            }

            cloneArguments.AddRange(["--", repositoryUrl, cloneDirectory]);

            await _processRunner.Run(cloneArguments, line => progress.WriteAsync(line, cancellationToken),
                cancellationToken: cancellationToken);
            await _processRunner.Run(["-C", cloneDirectory, "bundle", "create", bundlePath, reference],
                cancellationToken: cancellationToken);
        }
        catch
        {
            DeleteDirectory(workDirectory);
            throw;
        }
        finally
        {
            progress.TryComplete();
            DeleteDirectory(cloneDirectory);
        }

        var bundle = new GitBundleInfo(bundlePath, Path.GetFileName(bundlePath), new FileInfo(bundlePath).Length, reference);
        _logger.LogInformation("Created git bundle {FileName} ({SizeInBytes} bytes) for reference {Reference}.",
            bundle.FileName, bundle.SizeInBytes, reference);

        return bundle;
    }

    /// <summary>
    /// The bundle is unpacked into a temporary bare repository and pushed from there. The token goes
    /// in http.extraHeader as "Authorization: Bearer token"; only the git command's name is ever
    /// logged or put in an error message. A bundle cut at a depth keeps its commit ids without their
    /// parents; the remote's commit of the reference, fetched first, brings them where the remote
    /// holds them, so the push is an ordinary fast-forward or new branch. A remote that lacks them
    /// refuses the push unless it accepts shallow updates.
    /// </summary>
    public async Task PushBundle(
        string bundlePath,
        string remoteUrl,
        string sourceReference,
        string targetBranch,
        string? bearerToken,
        CancellationToken cancellationToken)
    {
        var workDirectory = Path.Combine(WorkRoot, Guid.NewGuid().ToString("N"));

        try
        {
            await _processRunner.Run(["init", "--bare", "--quiet", workDirectory], cancellationToken: cancellationToken);

            // Unbundling stores the pack and prints "<object id> <ref name>" for each ref of the bundle.
            var bundleRefs = await _processRunner.Run(["-C", workDirectory, "bundle", "unbundle", bundlePath],
                cancellationToken: cancellationToken);
            var objectId = SplitLines(bundleRefs)
                               .Select(line => line.Split(' ', 2))
                               .Where(parts => parts.Length == 2 && (parts[1] == sourceReference ||
                                                                     parts[1] == $"refs/heads/{sourceReference}" ||
                                                                     parts[1] == $"refs/tags/{sourceReference}"))
                               .Select(parts => parts[0])
                               .FirstOrDefault()
                           ?? throw new InvalidOperationException($"The bundle does not contain reference {sourceReference}.");

            List<string> remoteArguments = ["-C", workDirectory];
            if (!string.IsNullOrEmpty(bearerToken))
            {
                remoteArguments.AddRange(["-c", $"http.extraHeader=Authorization: Bearer {bearerToken}"]);
            }

            try
            {
                await _processRunner.Run([.. remoteArguments, "fetch", "--quiet", "--no-tags", "--", remoteUrl, sourceReference],
                    cancellationToken: cancellationToken);
            }
            catch (InvalidOperationException)
            {
                // An empty remote, or one without the reference: the push is tried with the bundle alone.
                _logger.LogInformation("Reference {Reference} was not fetched from the push target.", sourceReference);
            }

            await MarkShallowCommits(workDirectory, cancellationToken);

            // "^{commit}" peels an annotated tag, since a branch can only point at a commit.
            await _processRunner.Run([.. remoteArguments, "push", "--", remoteUrl, $"{objectId}^{{commit}}:refs/heads/{targetBranch}"],
                cancellationToken: cancellationToken);

            _logger.LogInformation("Pushed bundle reference {Reference} to branch {Branch}.", sourceReference, targetBranch);
        }
        finally
        {
            DeleteDirectory(workDirectory);
        }
    }

    public Task CleanupBundle(GitBundleInfo bundle, CancellationToken cancellationToken)
    {
        var directory = Path.GetDirectoryName(bundle.BundlePath);
        if (directory is not null && Path.GetDirectoryName(directory) == WorkRoot)
        {
            DeleteDirectory(directory);
        }
        else
        {
            try
            {
                File.Delete(bundle.BundlePath);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                _logger.LogWarning(ex, "Failed to delete git bundle {FileName}.", bundle.FileName);
            }
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// A bundle made from a shallow clone holds commits whose parents it lacks. Git accepts them
    /// only when the repository's "shallow" file lists them, as a shallow clone's does; a bundle
    /// with the full history lists none.
    /// </summary>
    private async Task MarkShallowCommits(string repositoryDirectory, CancellationToken cancellationToken)
    {
        var objects = await _processRunner.Run(
            ["-C", repositoryDirectory, "cat-file", "--batch-all-objects", "--batch-check=%(objectname) %(objecttype)"],
            cancellationToken: cancellationToken);
        var commits = SplitLines(objects)
            .Select(line => line.Split(' '))
            .Where(parts => parts is [_, "commit"])
            .Select(parts => parts[0])
            .ToHashSet();
        if (commits.Count == 0)
        {
            return;
        }

        // Each output line is a commit followed by its parents; --no-walk reads no further.
        var parents = await _processRunner.Run(
            ["-C", repositoryDirectory, "rev-list", "--no-walk=unsorted", "--parents", "--stdin"],
            standardInput: string.Join('\n', commits) + "\n",
            cancellationToken: cancellationToken);
        var shallowCommits = SplitLines(parents)
            .Select(line => line.Split(' '))
            .Where(ids => ids.Skip(1).Any(parent => !commits.Contains(parent)))
            .Select(ids => ids[0])
            .ToList();

        if (shallowCommits.Count > 0)
        {
            await File.WriteAllLinesAsync(Path.Combine(repositoryDirectory, "shallow"), shallowCommits, cancellationToken);
        }
    }

    private static string[] SplitLines(string text) =>
        text.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    private void DeleteDirectory(string directory)
    {
        try
        {
            if (Directory.Exists(directory))
            {
                Directory.Delete(directory, recursive: true);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _logger.LogWarning(ex, "Failed to delete git work folder {Directory}.", directory);
        }
    }
}
