using Mddso.Common.Events.Discovery;
using Mddso.Common.Models;
using Octokit;
using Jalridex.Mddso.SourceCode.Models.GitHub;
using Polly;

namespace Jalridex.Mddso.SourceCode.Helpers.GitHub;

public enum GitHubFileDownloadUriResolutionSource
{
    /// <summary>
    /// Original GitHub content object supplied a valid download_url, so no additional API
    /// calls were required.
    /// </summary>
    DownloadUrlFromApi,

    /// <summary>
    /// download_url was absent; a follow-up request to the /contents API endpoint provided
    /// the resolved download_url.
    /// </summary>
    ContentsApiResourceUrl
}

public interface IGitHubDiscoveryHelper
{
    /// <summary>
    /// Explore a repository (or subdirectories) recursively for each object.
    /// </summary>
    /// <param name="rootDirectory">The root directory details to start the exploration from.</param>
    /// <param name="gitHubClient">gitHubClient to use</param>
    /// <param name="scanMessageId">The scan ID for this exploration</param>
    /// <returns>the list of objects discovered from the exploration</returns>
    Task<List<ObjectDiscoveryFinishedEvent>> GetFilesRecursively(GitHubDirectoryDetails rootDirectory, IGitHubClient gitHubClient,
        string scanMessageId);    
}
