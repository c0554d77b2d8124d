/*
 * Exception for Bitbucket webhook errors; it can also be thrown without any message.
 */
namespace Jalridex.Mddso.SourceCode.Exceptions.Bitbucket;

public sealed class BitbucketWebhookException : Exception
{
    public BitbucketWebhookException() { }

    public BitbucketWebhookException(string message) : base(message) { }
}
