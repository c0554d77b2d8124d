using Mddso.Common.Extensions;
using Mddso.Common.Services.Interfaces;
using jalridex.mdcs.common;
using Jalridex.Mddso.SourceCode.Exceptions.GitLab;
using Jalridex.Mddso.SourceCode.Models.GitLab;

namespace Jalridex.Mddso.SourceCode.Helpers.GitLab;

public static class GitLabClientHelper
{
    /// <summary>
    /// The trailing slash is required, because paths are appended straight after the base URL.
    /// </summary>
    private const string GitLabBaseUrl = "https://gitlab.com/";

    /// <summary>
    /// Constructs a GitLab API URL to fetch a repository archive for a given project.
    /// </summary>
    /// <param name="projectId">Internal identifier for the project</param>
    /// <param name="reference">Branch, tag or commit SHA</param>
    /// <param name="archiveType">The archive type to download.</param>
    /// <param name="baseUrl">Optional base URL of the GitLab instance (default: https://gitlab.com/)</param>
    /// <returns>A fully constructed repository archive URL</returns>
    public static string GetRepositoryArchiveLink(string projectId, string reference, 
        string baseUrl = GitLabBaseUrl, ArchiveType archiveType = ArchiveType.Zip)
    {
        if (!baseUrl.IsNullOrWhiteSpace() && !string.IsNullOrWhiteSpace(projectId) && !string.IsNullOrWhiteSpace(reference))
        {
            // Escaping lets a namespaced path such as "group/project" act as the project id,
            // because the slash becomes %2F.
            var escapedProjectId = Uri.EscapeDataString(projectId);
            var escapedReference = Uri.EscapeDataString(reference);
            return $"{baseUrl}api/v4/projects/{escapedProjectId}/repository/archive{archiveType.GetExtension()}?sha={escapedReference}";
        }
    
        throw new GitLabClientException("Base URL, project ID, and reference must not be null or empty.");
    }
    
    public static string GetAuthorizationHeader(GitLabCredentialsMessage gitlabCredentials)
    {
        // Only personal-token credentials are supported. Any other credential type throws the same
        // exception as a blank token.
        if (gitlabCredentials is GitLabPersonalTokenCredentialsMessage personalTokenCredentialsMessage)
        {
            var accessToken = personalTokenCredentialsMessage.AccessToken;
            if (!accessToken.IsNullOrWhiteSpace())
            {
                return $"Bearer {accessToken}";
            }
        }

        throw new GitLabClientException("Access token must not be null or empty.");
    }
}
