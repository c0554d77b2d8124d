using Mddso.Common.Events.Discovery;

namespace Jalridex.Mddso.SourceCode.Helpers.GitHub;

public static class GitHubDiscoveryDownloadUriResolver
{
    /// <summary>
    /// Resolves the HTTP endpoint used for discovery downloads.
    /// Prefers Octokit <c>DownloadUrl</c> (e.g. raw); falls back to the REST Contents API resource URL when missing.
    /// </summary>
    /// <param name="downloadUrl">Octokit <see cref="Octokit.RepositoryContentInfo.DownloadUrl"/></param>
    /// <param name="contentsApiUrl">Octokit <see cref="Octokit.RepositoryContentInfo.Url"/> (API resource)</param>
    /// <param name="repositoryContentPath">Relative repository path (for error messages only)</param>
    public static GitHubDiscoveryResolvedDownloadUri Resolve(string? downloadUrl, string? contentsApiUrl, string repositoryContentPath)
    {
        // Whitespace-only values count as missing, so a blank DownloadUrl falls back to the
        // Contents API URL instead of failing in the Uri constructor.
        if (!string.IsNullOrWhiteSpace(downloadUrl))
        {
            return new GitHubDiscoveryResolvedDownloadUri(
                new Uri(downloadUrl),
                GitHubFileDownloadUriResolutionSource.DownloadUrlFromApi);
        }

        // The Contents API resource URL is only the fallback; callers can tell from the returned
        // Source which URL was chosen.
        if (!string.IsNullOrWhiteSpace(contentsApiUrl))
        {
            return new GitHubDiscoveryResolvedDownloadUri(
                new Uri(contentsApiUrl),
                GitHubFileDownloadUriResolutionSource.ContentsApiResourceUrl);
        }

        // Throws only when both URLs are null, empty or whitespace; the path appears in the
        // message and is used for nothing else.
        throw new ArgumentException(
            $"GitHub repository content has neither {nameof(Octokit.RepositoryContent.DownloadUrl)} nor {nameof(Octokit.RepositoryContent.Url)}; cannot resolve download endpoint for path '{repositoryContentPath}'.");
    }
}
