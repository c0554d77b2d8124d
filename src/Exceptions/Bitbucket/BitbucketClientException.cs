/*
 * Exception for Bitbucket client errors, with or without an inner exception that caused them.
 */
namespace Jalridex.Mddso.SourceCode.Exceptions.Bitbucket
{

public sealed class BitbucketClientException: Exception
{
    public BitbucketClientException(string message) : base(message)
    {
    }

    public BitbucketClientException(string message, Exception innerException) : base(message, innerException)
    {
    }
}
}
