/*
 * Creates a Bitbucket client from stored credentials plus a caller-supplied product header value.
 */
using Jalridex.Mddso.SourceCode.Clients.Bitbucket;
using Jalridex.Mddso.SourceCode.Models.Bitbucket;

namespace Jalridex.Mddso.SourceCode.Factories.Bitbucket;

public interface IBitbucketClientFactory
{
    IBitbucketClient CreateBitbucketClient(BitbucketCredentialsMessage storageCredentials, string productHeaderValue);
}
