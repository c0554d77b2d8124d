/*
 * Builds file download information. The GitHub variants resolve it asynchronously from a token and
 * URL, while the Bitbucket one is synchronous, assembled from scheme, token, link and size.
 */
using jalridex.mdcs.common;
using Jalridex.Mddso.SourceCode.Models.GitHub;

namespace Jalridex.Mddso.SourceCode.Helpers;

public interface IRetrieverHandlerHelper
{
    Task<RestDownloadObjectInformation> GetGitHubRestDownloadInformation(string userToken, string repositoryUrl, string objectPath, CancellationToken cancellationToken);

    Task<GitHubFileDownloadInformation> GetGitHubFileDownloadInformation(string fileUrl, string token, CancellationToken cancellationToken);

    RestDownloadObjectInformation GetBitbucketRestDownloadInformation(string authenticationScheme, string userToken, string downloadLink, long size);
}
