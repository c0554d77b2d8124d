// Stand-in for the hosts' storage (part of stubs/VcsServer), not part of the product: the bare
// repositories under VCS_DATA/repos, read and written with the git CLI.
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Vcs;

public sealed record VcsRepository(string Owner, string Name, string GitDirectory)
{
    public string FullName => $"{Owner}/{Name}";

    /// <summary>
    /// Stable ids derived from owner/name, for hosts that number or GUID their repositories.
    /// </summary>
    public int Id => RepositoryStore.StableId(FullName);

    public Guid Guid => RepositoryStore.StableGuid(FullName);
}

public sealed record VcsBranch(string Name, string Commit, DateTimeOffset Date);

/// <summary>
/// An entry of a tree: Type is "blob" or "tree"; Size is 0 for a tree.
/// </summary>
public sealed record VcsEntry(string Path, string Type, string Sha, long Size);

/// <summary>
/// A pull (merge) request from one branch to another, numbered from 1 in its repository.
/// </summary>
public sealed record VcsPullRequest(int Number, string Title, string Source, string Target, string Author);

public sealed record VcsCommit(string Sha, string AuthorName, string AuthorEmail, DateTimeOffset Date, string Message, IReadOnlyList<string> Parents);

/// <summary>
/// Every answer is read from the bare repositories repos/{owner}/{name}.git with the git CLI.
/// </summary>
public sealed class RepositoryStore(string root)
{
    private readonly SemaphoreSlim _writeLock = new(1, 1);

    public string Root { get; } = root;

    public static int StableId(string key) => BitConverter.ToInt32(SHA256.HashData(Encoding.UTF8.GetBytes(key)), 0) & 0x7FFFFFFF;

    public static Guid StableGuid(string key) => new(SHA256.HashData(Encoding.UTF8.GetBytes(key)).AsSpan(0, 16));

    public IReadOnlyList<string> Owners() =>
        Directory.Exists(Root) ? Directory.GetDirectories(Root).Select(d => Path.GetFileName(d)).Order(StringComparer.Ordinal).ToList() : [];

    public IReadOnlyList<VcsRepository> Repositories(string? owner = null) =>
        Owners()
            .Where(o => owner is null || o.Equals(owner, StringComparison.OrdinalIgnoreCase))
            .SelectMany(o => Directory.GetDirectories(Path.Combine(Root, o), "*.git")
                .Select(d => new VcsRepository(o, Path.GetFileName(d)[..^4], d)))
            .OrderBy(r => r.FullName, StringComparer.Ordinal)
            .ToList();

    public VcsRepository? Find(string owner, string name) =>
        Repositories(owner).FirstOrDefault(r => r.Name.Equals(name, StringComparison.OrdinalIgnoreCase));

    public VcsRepository? Find(int id) => Repositories().FirstOrDefault(r => r.Id == id);

    public VcsRepository? Find(Guid guid) => Repositories().FirstOrDefault(r => r.Guid == guid);

    public async Task<string?> DefaultBranch(VcsRepository repository)
    {
        var (code, output) = await GitText(repository, "symbolic-ref", "--short", "HEAD");
        return code == 0 ? output.Trim() : null;
    }

    public async Task<IReadOnlyList<VcsBranch>> Branches(VcsRepository repository)
    {
        var (_, output) = await GitText(repository, "for-each-ref", "--format=%(refname:short)%00%(objectname)%00%(committerdate:unix)", "refs/heads");
        return output.Split('\n', StringSplitOptions.RemoveEmptyEntries)
            .Select(line => line.Split('\0'))
            .Select(f => new VcsBranch(f[0], f[1], DateTimeOffset.FromUnixTimeSeconds(long.Parse(f[2]))))
            .ToList();
    }

    /// <summary>
    /// The commit a branch, tag or commit id names; null when the repository has none.
    /// </summary>
    public async Task<string?> ResolveCommit(VcsRepository repository, string reference)
    {
        var (code, output) = await GitText(repository, "rev-parse", "--verify", "--quiet", reference + "^{commit}");
        return code == 0 ? output.Trim() : null;
    }

    /// <summary>
    /// The entries under a folder of a reference ("" is the root), all levels or the first only;
    /// null when the reference does not exist.
    /// </summary>
    public async Task<IReadOnlyList<VcsEntry>?> Tree(VcsRepository repository, string reference, string folder = "", bool recursive = true)
    {
        var commit = await ResolveCommit(repository, reference);
        if (commit is null)
        {
            return null;
        }

        folder = folder.Trim('/');
        var arguments = new List<string> { "ls-tree", "-z", "-l" };
        if (recursive)
        {
            arguments.Add("-r");
            arguments.Add("-t");
        }

        arguments.Add(folder.Length == 0 ? commit : $"{commit}:{folder}");
        var (code, output) = await GitText(repository, [.. arguments]);
        if (code != 0)
        {
            return [];
        }

        // <mode> SP <type> SP <object> SP+ <size> TAB <path>
        return output.Split('\0', StringSplitOptions.RemoveEmptyEntries)
            .Select(line => (Meta: line[..line.IndexOf('\t')].Split(' ', StringSplitOptions.RemoveEmptyEntries), Path: line[(line.IndexOf('\t') + 1)..]))
            .Where(e => e.Meta[1] is "blob" or "tree")
            .Select(e => new VcsEntry(folder.Length == 0 ? e.Path : $"{folder}/{e.Path}", e.Meta[1], e.Meta[2], e.Meta[3] == "-" ? 0 : long.Parse(e.Meta[3])))
            .ToList();
    }

    /// <summary>
    /// The entry (file or folder) at a path of a reference; null when there is none.
    /// </summary>
    public async Task<VcsEntry?> Entry(VcsRepository repository, string reference, string path)
    {
        path = path.Trim('/');
        var folder = path.Contains('/') ? path[..path.LastIndexOf('/')] : "";
        return (await Tree(repository, reference, folder, recursive: false))?.FirstOrDefault(e => e.Path == path);
    }

    /// <summary>
    /// A file's bytes at a reference; null when there is no such file.
    /// </summary>
    public async Task<byte[]?> File(VcsRepository repository, string reference, string path)
    {
        var (code, output, _) = await Git(repository.GitDirectory, ["cat-file", "blob", $"{reference}:{path.Trim('/')}"]);
        return code == 0 ? output : null;
    }

    /// <summary>
    /// The last commit of a reference, or the last that changed a path; null when there is none.
    /// </summary>
    public async Task<VcsCommit?> LastCommit(VcsRepository repository, string reference, string? path = null)
    {
        string[] arguments = path is null
            ? ["log", "-1", "--format=%H%x00%an%x00%ae%x00%at%x00%P%x00%B", reference, "--"]
            : ["log", "-1", "--format=%H%x00%an%x00%ae%x00%at%x00%P%x00%B", reference, "--", path.Trim('/')];
        var (code, output) = await GitText(repository, arguments);
        if (code != 0 || output.Length == 0)
        {
            return null;
        }

        var f = output.Split('\0', 6);
        return new VcsCommit(f[0], f[1], f[2], DateTimeOffset.FromUnixTimeSeconds(long.Parse(f[3])), f[5].TrimEnd('\n'),
            f[4].Split(' ', StringSplitOptions.RemoveEmptyEntries));
    }

    /// <summary>
    /// A zip or tar.gz ("zip", "tar.gz") of a reference whose entries start with prefix; null when
    /// the reference does not exist.
    /// </summary>
    public async Task<byte[]?> Archive(VcsRepository repository, string reference, string format, string prefix)
    {
        var commit = await ResolveCommit(repository, reference);
        if (commit is null)
        {
            return null;
        }

        var (code, output, error) = await Git(repository.GitDirectory, ["archive", $"--format={format}", $"--prefix={prefix}", commit]);
        return code == 0 ? output : throw new InvalidOperationException(error);
    }

    /// <summary>
    /// Commits changes to a branch: a path with bytes is written, a path with null is deleted.
    /// Returns the new commit, or null when the branch does not exist.
    /// </summary>
    public async Task<string?> Commit(VcsRepository repository, string branch, string message, string authorName, string authorEmail,
        IReadOnlyDictionary<string, byte[]?> changes)
    {
        await _writeLock.WaitAsync();
        var index = Path.Combine(Path.GetTempPath(), $"vcs-index-{Guid.NewGuid():N}");
        try
        {
            var parent = await ResolveCommit(repository, "refs/heads/" + branch);
            if (parent is null)
            {
                return null;
            }

            var environment = new Dictionary<string, string>
            {
                ["GIT_INDEX_FILE"] = index,
                ["GIT_AUTHOR_NAME"] = authorName, ["GIT_AUTHOR_EMAIL"] = authorEmail,
                ["GIT_COMMITTER_NAME"] = authorName, ["GIT_COMMITTER_EMAIL"] = authorEmail
            };
            await Checked(repository, environment, null, "read-tree", parent);
            foreach (var (path, content) in changes)
            {
                if (content is null)
                {
                    // Mode 0 removes the path; --force-remove would want a work tree.
                    await Checked(repository, environment, Encoding.UTF8.GetBytes($"0 {new string('0', 40)}\t{path.Trim('/')}\n"), "update-index", "--index-info");
                }
                else
                {
                    var blob = await Checked(repository, environment, content, "hash-object", "-w", "--stdin");
                    await Checked(repository, environment, null, "update-index", "--add", "--cacheinfo", $"100644,{blob},{path.Trim('/')}");
                }
            }

            var tree = await Checked(repository, environment, null, "write-tree");
            var commit = await Checked(repository, environment, Encoding.UTF8.GetBytes(message), "commit-tree", tree, "-p", parent);
            await Checked(repository, environment, null, "update-ref", "refs/heads/" + branch, commit, parent);
            return commit;
        }
        finally
        {
            System.IO.File.Delete(index);
            _writeLock.Release();
        }
    }

    /// <summary>
    /// The pull requests of a repository, kept beside it in pull-requests.json.
    /// </summary>
    public IReadOnlyList<VcsPullRequest> PullRequests(VcsRepository repository)
    {
        var path = Path.Combine(repository.GitDirectory, "pull-requests.json");
        return System.IO.File.Exists(path) ? JsonSerializer.Deserialize<List<VcsPullRequest>>(System.IO.File.ReadAllText(path))! : [];
    }

    public async Task<VcsPullRequest> OpenPullRequest(VcsRepository repository, string title, string source, string target, string author)
    {
        await _writeLock.WaitAsync();
        try
        {
            var pullRequests = PullRequests(repository).ToList();
            var pullRequest = new VcsPullRequest(pullRequests.Count + 1, title, source, target, author);
            pullRequests.Add(pullRequest);
            await System.IO.File.WriteAllTextAsync(Path.Combine(repository.GitDirectory, "pull-requests.json"), JsonSerializer.Serialize(pullRequests));
            return pullRequest;
        }
        finally
        {
            _writeLock.Release();
        }
    }

    private static async Task<string> Checked(VcsRepository repository, Dictionary<string, string> environment, byte[]? input, params string[] arguments)
    {
        var (code, output, error) = await Git(repository.GitDirectory, arguments, input, environment);
        return code == 0 ? Encoding.UTF8.GetString(output).Trim() : throw new InvalidOperationException($"git {arguments[0]}: {error}");
    }

    private static async Task<(int Code, string Output)> GitText(VcsRepository repository, params string[] arguments)
    {
        var (code, output, _) = await Git(repository.GitDirectory, arguments);
        return (code, Encoding.UTF8.GetString(output));
    }

    /// <summary>
    /// Runs git in a bare repository: its exit code, standard output and standard error.
    /// </summary>
    public static async Task<(int Code, byte[] Output, string Error)> Git(string gitDirectory, IEnumerable<string> arguments,
        byte[]? input = null, IReadOnlyDictionary<string, string>? environment = null)
    {
        var start = new ProcessStartInfo("git")
        {
            RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true
        };
        start.ArgumentList.Add("--git-dir=" + gitDirectory);
        foreach (var argument in arguments)
        {
            start.ArgumentList.Add(argument);
        }

        foreach (var (name, value) in environment ?? new Dictionary<string, string>())
        {
            start.Environment[name] = value;
        }

        using var process = Process.Start(start)!;
        var output = new MemoryStream();
        var reading = process.StandardOutput.BaseStream.CopyToAsync(output);
        var error = process.StandardError.ReadToEndAsync();
        if (input is not null)
        {
            await process.StandardInput.BaseStream.WriteAsync(input);
        }

        process.StandardInput.Close();
        await Task.WhenAll(reading, error);
        await process.WaitForExitAsync();
        return (process.ExitCode, output.ToArray(), await error);
    }
}
