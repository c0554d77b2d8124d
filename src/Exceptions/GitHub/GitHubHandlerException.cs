/*
 * Exception for GitHub handler failures, optionally wrapping a cause; the class is not sealed.
 */
namespace Jalridex.Mddso.SourceCode.Exceptions.GitHub;

public class GitHubHandlerException : Exception
{
    public GitHubHandlerException(string message) : base(message){}

    public GitHubHandlerException(string message, Exception innerException) : base(message, innerException){}
}
