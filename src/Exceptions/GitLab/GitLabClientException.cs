/*
 * Exception for GitLab client errors, built from a message only.
 */
namespace Jalridex.Mddso.SourceCode.Exceptions.GitLab;

public sealed class GitLabClientException(string message) : Exception(message);
