/*
 * Exception for Bitbucket handler failures; unlike most of its siblings it is not sealed.
 */
namespace Jalridex.Mddso.SourceCode.Exceptions.Bitbucket;

public class BitbucketHandlerException: Exception
{
    public BitbucketHandlerException(string message) : base(message){}

    public BitbucketHandlerException(string message, Exception innerException) : base(message, innerException){}
}
