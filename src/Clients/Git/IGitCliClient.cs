using System.Threading.Channels;

namespace Jalridex.Mddso.SourceCode.Clients.Git;

/// <summary>
/// Moves one reference of a repository between domains as a git bundle, through the git
/// command-line program.
/// </summary>
public interface IGitCliClient
{
    /// <summary>
    /// Clones <paramref name="reference"/> (a branch or tag) of <paramref name="repositoryUrl"/>,
    /// whose credentials are embedded as user-info, and writes it to a bundle file. A null
    /// <paramref name="depth"/> takes the full history. Git's progress lines are written to
    /// <paramref name="progress"/>, which is completed on every path.
    /// </summary>
    Task<GitBundleInfo> CreateBundle(
        string repositoryUrl,
        string reference,
        int? depth,
        ChannelWriter<string> progress,
        CancellationToken cancellationToken);

    /// <summary>
    /// Pushes <paramref name="sourceReference"/> of the bundle to branch
    /// <paramref name="targetBranch"/> of <paramref name="remoteUrl"/>. A bearer token, when given,
    /// is sent as an Authorization header.
    /// </summary>
    Task PushBundle(
        string bundlePath,
        string remoteUrl,
        string sourceReference,
        string targetBranch,
        string? bearerToken,
        CancellationToken cancellationToken);

    /// <summary>
    /// Deletes the bundle file, and the folder CreateBundle made for it.
    /// </summary>
    Task CleanupBundle(GitBundleInfo bundle, CancellationToken cancellationToken);
}
