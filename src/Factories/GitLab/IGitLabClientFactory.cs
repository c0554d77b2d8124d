/*
 * Creates an NGitLab client from a GitLab credentials message.
 */
using NGitLab;
using Jalridex.Mddso.SourceCode.Models.GitLab;

namespace Jalridex.Mddso.SourceCode.Factories.GitLab;

public interface IGitLabClientFactory
{
    IGitLabClient CreateGitLabClient(GitLabCredentialsMessage storageCredentials);
}
