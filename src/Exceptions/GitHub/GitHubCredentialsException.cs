/*
 * Exception for GitHub credential problems, built from a message only.
 */
namespace Jalridex.Mddso.SourceCode.Exceptions.GitHub;

public sealed class GitHubCredentialsException(string message) : Exception(message);
