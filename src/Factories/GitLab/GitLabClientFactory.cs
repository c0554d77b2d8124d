/*
 * Builds an NGitLab client from GitLab credentials, accepting only the personal access token form
 * and attaching the custom request options.
 */
using NGitLab;
using NGitLab.Models;
using Jalridex.Mddso.SourceCode.Models.GitLab;

namespace Jalridex.Mddso.SourceCode.Factories.GitLab;

public class GitLabClientFactory : IGitLabClientFactory
{
    public IGitLabClient CreateGitLabClient(GitLabCredentialsMessage storageCredentials)
    {
        // Passing these options routes the client's requests through their certificate check.
        var options = new CustomRequestOptions();

        if (storageCredentials is GitLabPersonalTokenCredentialsMessage personalTokenCredentials)
        {
            return new GitLabClient(personalTokenCredentials.Domain, personalTokenCredentials.AccessToken, options);
        }

        // Any other credentials subtype is rejected, and the error names its runtime type.
        throw new NotSupportedException($"The provided GitLab credentials type '{storageCredentials.GetType().Name}' is not supported.");
    }
}
