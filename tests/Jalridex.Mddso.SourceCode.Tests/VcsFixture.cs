using System.Diagnostics;
using Jalridex.Mddso.SourceCode.Handlers.Remediations.SoftDelete;
using Mddso.Common.Data.Entities;
using Microsoft.AspNetCore.Builder;
using Vcs;

// Fixtures set process-wide settings (the hosts' addresses) that the service reads per call.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Jalridex.Mddso.SourceCode.Tests;

/// <summary>
/// The host stand-in on a free loopback port, over data that stubs/VcsServer/example-data.sh
/// builds in a temp folder, and the service as Program joins it, with that data's platform file
/// and every host setting pointed at the VcsServer.
/// </summary>
public sealed class VcsFixture : ServiceHostFixture
{
    private WebApplication? _vcs;

    public string Data { get; } = Directory.CreateTempSubdirectory("vcs-data").FullName;
    public string VcsUrl { get; } = LoopbackHost.DeadUrl();
    public RepositoryStore Store => new(Path.Combine(Data, "repos"));

    private Dictionary<string, string> Settings => new()
    {
        ["PLATFORM_DATA"] = Path.Combine(Data, "platform-data.json"),
        ["GITHUB_GRAPHQL_URL"] = VcsUrl + "/api/graphql",
        ["AZURE_DEVOPS_URL"] = VcsUrl,
        ["BITBUCKET_CLOUD_API_URL"] = VcsUrl + "/",
        ["BITBUCKET_CLOUD_URL"] = VcsUrl + "/"
    };

    public override async Task InitializeAsync()
    {
        var root = AppContext.BaseDirectory;
        while (!System.IO.File.Exists(Path.Combine(root, "Security.sln")))
        {
            root = Path.GetDirectoryName(root)!;
        }

        var (code, output) = Run("bash", Data, new() { ["VCS_URL"] = VcsUrl }, Path.Combine(root, "stubs", "VcsServer", "example-data.sh"), Data);
        Assert.True(code == 0, output);
        _vcs = VcsServer.Create(VcsUrl, Data);
        await _vcs.StartAsync();
        foreach (var (name, value) in Settings)
        {
            Environment.SetEnvironmentVariable(name, value);
        }

        await base.InitializeAsync();
    }

    public override async Task DisposeAsync()
    {
        await base.DisposeAsync();
        foreach (var name in Settings.Keys)
        {
            Environment.SetEnvironmentVariable(name, null);
        }

        await _vcs!.DisposeAsync();
        Directory.Delete(Data, recursive: true);
    }

    /// <summary>
    /// The message of the commits that soft delete makes.
    /// </summary>
    public static string SoftDeleteCommitMessage => SoftDeleteHelper.GetSoftDeleteRemediation(
        new Workflow { FileRemediations = new() { SourceCode = new() { Blocked = new() { SoftDelete = true } } } })!.CommitMessage;

    /// <summary>
    /// Runs git in a folder; asserts that it succeeds and gives its trimmed output.
    /// </summary>
    public static string Git(string directory, params string[] arguments)
    {
        var (code, output) = Run("git", directory, [], arguments);
        Assert.True(code == 0, output);
        return output;
    }

    /// <summary>
    /// A new branch of a bare repository at a new commit on develop, for a bundle of its last commit.
    /// </summary>
    public static (string Branch, string Commit) BranchWithNewCommit(string gitDirectory)
    {
        var branch = "release-" + Guid.NewGuid().ToString("N")[..8];
        var commit = Git(gitDirectory, "-c", "user.name=t", "-c", "user.email=t@t", "commit-tree", "-p", "develop", "-m", branch, "develop^{tree}");
        Git(gitDirectory, "branch", branch, commit);
        return (branch, commit);
    }

    public static (int Code, string Output) Run(string program, string directory, Dictionary<string, string> environment, params string[] arguments)
    {
        var start = new ProcessStartInfo(program) { WorkingDirectory = directory, RedirectStandardOutput = true, RedirectStandardError = true };
        start.Environment["GIT_TERMINAL_PROMPT"] = "0";
        foreach (var (name, value) in environment)
        {
            start.Environment[name] = value;
        }

        foreach (var argument in arguments)
        {
            start.ArgumentList.Add(argument);
        }

        using var process = Process.Start(start)!;
        var error = process.StandardError.ReadToEndAsync();
        var output = process.StandardOutput.ReadToEnd().Trim();
        process.WaitForExit();
        return (process.ExitCode, process.ExitCode == 0 ? output : output + error.Result);
    }
}
