namespace Jalridex.Mddso.SourceCode.Helpers.GitHub;

/// <summary>
/// Represents the result of resolving a GitHub file's URI, including its location and resolution source.
/// </summary>
/// <param name="Uri">The resolved URI of the GitHub file.</param>
/// <param name="Source">The source from which the URI was resolved.</param>
public sealed record GitHubDiscoveryResolvedDownloadUri(Uri Uri, GitHubFileDownloadUriResolutionSource Source);
