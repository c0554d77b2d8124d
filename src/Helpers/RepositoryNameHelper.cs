/*
 * Resolves a repository's native ID to a clone URL by asking the protocol's API for the repository
 * and, for GitHub and GitLab, embedding the credentials as URL user info. BuildAuthToken turns a
 * credentials message into a single "user:password" string. InjectUserInfo splits that string at
 * its first colon and writes the parts into the URL. Bitbucket goes through the integration client
 * factory, and its URL is returned as the API gives it. Other protocols throw
 * NotSupportedException.
 */
using System;
using System.Text.Json;
using System.Threading.Tasks;
using Octokit;
using Jalridex.Mddso.SourceCode.Factories.GitHub;
using Jalridex.Mddso.SourceCode.Factories.GitLab;
using Mddso.Common.Models;
using Mddso.Common.Services.Interfaces.ServiceSpecific;
using Jalridex.Mddso.SourceCode.Integrations;
using Jalridex.Mddso.SourceCode.Models.Bitbucket;
using Jalridex.Mddso.SourceCode.Models.GitHub;
using Jalridex.Mddso.SourceCode.Models.GitLab;

namespace Jalridex.Mddso.SourceCode.Helpers;

public class RepositoryNameHelper(IGitHubClientFactory gitHubClientFactory, IGitLabClientFactory gitLabClientFactory, IIntegrationClientFactory integrationClientFactory)
    : IRepositoryNameHelper
{
    /// <summary>
    /// Resolve the authenticated clone URL for a repository given its native ID.
    /// This appends the credentials as HTTP basic-auth so that git clone can use them directly.
    /// </summary>
    public async Task<string> GetRepositoryUrlFromId(ProtocolType protocolType, CredentialsMessage credentialsMessage, string repositoryId)
    {
        switch (protocolType)
        {
            case ProtocolType.GitHub:
                var gitHubCredentials = credentialsMessage as GitHubCredentialsMessage
                    ?? throw new ArgumentException("Invalid GitHub credentials", nameof(credentialsMessage));
                var gitHubClient = gitHubClientFactory.CreateGitHubClient(gitHubCredentials);
                // The ID must parse as a long, so a value such as "owner/repo" throws
                // FormatException before any request is made; a GitHub credentials message that is
                // not the personal-token subtype passes the check above but makes BuildAuthToken
                // throw.
                var repo = await gitHubClient.Repository.Get(long.Parse(repositoryId));
                return InjectUserInfo(repo.CloneUrl, BuildAuthToken(gitHubCredentials));

            case ProtocolType.GitLab:
                var gitLabCredentials = credentialsMessage as GitLabCredentialsMessage
                    ?? throw new ArgumentException("Invalid GitLab credentials", nameof(credentialsMessage));
                var gitLabClient = gitLabClientFactory.CreateGitLabClient(gitLabCredentials);
                // GitLab project IDs are parsed as int, so an ID above int.MaxValue throws
                // OverflowException.
                var project = await gitLabClient.Projects.GetByIdAsync(int.Parse(repositoryId), new NGitLab.Models.SingleProjectQuery());
                return InjectUserInfo(project.HttpUrl, BuildAuthToken(gitLabCredentials));

            case ProtocolType.Bitbucket:
                var bitbucketCredentials = credentialsMessage as BitbucketCredentialsMessage
                    ?? throw new ArgumentException("Invalid Bitbucket credentials", nameof(credentialsMessage));
                var integrationClient = integrationClientFactory.CreateClient(protocolType, bitbucketCredentials);
                var repoInfo = await integrationClient.GetRepositoryById(repositoryId);
                // Unlike the other two branches, no credentials are added to this URL; a null
                // HttpUrl throws InvalidOperationException.
                return repoInfo.HttpUrl ?? throw new InvalidOperationException($"Clone URL not available for Bitbucket repository '{repositoryId}'.");

            default:
                throw new NotSupportedException($"Protocol type {protocolType} is not supported for getting repository URLs.");
        }
    }

    /// <summary>
    /// Builds the raw token portion of Basic auth (username:password).
    /// The caller (<see cref="InjectUserInfo"/>) splits it and builds the Uri.
    /// </summary>
    internal static string BuildAuthToken(CredentialsMessage credentials)
    {
        // Each arm yields the text InjectUserInfo will split at its first colon. A GitHub token
        // with no colon becomes the username with an empty password, "oauth2:abc" gives user
        // "oauth2" and password "abc", and the Azure DevOps form ":abc" gives an empty username.
        // Bitbucket Data Center yields an empty string, so both parts are empty.
        return credentials switch
        {
            Models.GitHub.GitHubPersonalTokenCredentialsMessage gh => gh.AccessToken,
            Models.GitLab.GitLabPersonalTokenCredentialsMessage gl => $"oauth2:{gl.AccessToken}",
            Models.AzureDevOps.AzureDevOpsCredentialsMessage ado => $":{ado.AccessToken}",
            Models.Bitbucket.BitbucketCloudCredentialsMessage bc => $"{bc.Email}:{bc.ApiToken}",
            Models.Bitbucket.BitbucketDataCenterCredentialsMessage => string.Empty,
            _ => throw new NotSupportedException($"The provided credentials type '{credentials.GetType().Name}' is not supported for PAT-based clone URL authentication.")
        };
    }

    /// <summary>
    /// Builds a clone URL with embedded HTTP basic-auth credentials.
    /// </summary>
    internal static string InjectUserInfo(string repositoryUrl, string authToken)
    {
        // A relative or malformed URL is rejected here instead of being passed to UriBuilder.
        if (!Uri.TryCreate(repositoryUrl, UriKind.Absolute, out var uri))
        {
            throw new InvalidOperationException($"Repository URL '{repositoryUrl}' is invalid.");
        }

        var colonIndex = authToken.IndexOf(':');
        // Only the first colon splits, so a token "u:p:q" gives username "u" and password "p:q".
        var username = colonIndex >= 0 ? authToken[..colonIndex] : authToken;
        var password = colonIndex >= 0 ? authToken[(colonIndex + 1)..] : string.Empty;

        var builder = new UriBuilder(uri)
        {
            UserName = username,
            Password = password
        };

        return builder.Uri.AbsoluteUri;
    }
}
