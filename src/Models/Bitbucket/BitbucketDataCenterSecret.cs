/*
 * Holds the Bitbucket Data Center access token that the credentials message wraps.
 */
namespace Jalridex.Mddso.SourceCode.Models.Bitbucket;

[Serializable]
public sealed record BitbucketDataCenterSecret(string AccessToken);
