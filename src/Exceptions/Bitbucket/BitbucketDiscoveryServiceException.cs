/*
 * Exception for Bitbucket discovery service failures, built from a message only.
 */
namespace Jalridex.Mddso.SourceCode.Exceptions.Bitbucket;

public sealed class BitbucketDiscoveryServiceException(string message) : Exception(message);
