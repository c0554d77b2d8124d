/*
 * Holds the Bitbucket Cloud API token that the credentials message wraps.
 */
namespace Jalridex.Mddso.SourceCode.Models.Bitbucket;

[Serializable]
public sealed record BitbucketCloudSecret(string ApiToken);
