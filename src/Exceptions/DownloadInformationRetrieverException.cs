namespace Jalridex.Mddso.SourceCode.Exceptions;

/// <summary>
/// Use the two-argument constructor to keep the underlying error as InnerException.
/// </summary>
public sealed class DownloadInformationRetrieverException : Exception
{
    /// <summary>
    /// Exception thrown for handling download information retrieval.
    /// </summary>
    /// <param name="message">The error message.</param>
    /// <param name="baseException">The base exception.</param>
    public DownloadInformationRetrieverException(string message, Exception baseException) : base(message, baseException)
    {
    }

    /// <summary>
    /// Exception thrown for handling download information retrieval.
    /// </summary>
    /// <param name="message">The error message.</param>
    public DownloadInformationRetrieverException(string message) : base(message)
    {

    }
}
