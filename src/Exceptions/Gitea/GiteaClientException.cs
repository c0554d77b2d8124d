/*
 * Exception for Gitea client errors, built from a message only.
 */
namespace Jalridex.Mddso.SourceCode.Exceptions.Gitea;

public sealed class GiteaClientException(string message) : Exception(message);
