namespace Jalridex.Mddso.SourceCode.Exceptions.GitHub;

/// <summary>
/// Use the two-argument constructor to keep the underlying error as InnerException.
/// </summary>
public sealed class GitHubFileDownloadInformationException : Exception
{
    /// <summary>
    /// Exception thrown for handling download information retrieval.
    /// </summary>
    /// <param name="message">The error message.</param>
    /// <param name="baseException">The base exception.</param>
    public GitHubFileDownloadInformationException(string message, Exception baseException) : base(message, baseException)
    {
    }

    /// <summary>
    /// Exception thrown for handling download information retrieval.
    /// </summary>
    /// <param name="message">The error message.</param>
    public GitHubFileDownloadInformationException(string message) : base(message)
    {

    }
}
