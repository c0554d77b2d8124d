namespace Jalridex.Mddso.SourceCode.Constants;

public static class BitbucketConstants
{
    /// <summary>
    /// The Cloud API, BITBUCKET_CLOUD_API_URL when set.
    /// </summary>
    public static string BitbucketCloudApiUrl => Environment.GetEnvironmentVariable("BITBUCKET_CLOUD_API_URL") ?? "https://api.bitbucket.org/";

    /// <summary>
    /// The Cloud site that serves clones and archives, BITBUCKET_CLOUD_URL when set.
    /// </summary>
    public static string BitbucketCloudUrl => Environment.GetEnvironmentVariable("BITBUCKET_CLOUD_URL") ?? "https://bitbucket.org/";

    public const string UnsupportedClientTypeError = "Unsupported Bitbucket client type.";

    /// <summary>
    /// The page limits differ by edition: Cloud allows 100 items per request and Data Center allows
    /// 1000.
    /// </summary>
    public const int BitbucketCloudApiMaxPageSize = 100;

    public const int BitbucketDataCenterApiMaxPageSize = 1000;
    
    public const int BitbucketFallBackPageNumber = 1;

    public const int HttpRequestTimeoutInMinutes = 5;

    /// <summary>
    /// Fifteen minutes; the arguments are hours, minutes and seconds.
    /// </summary>
    public static readonly TimeSpan RetryWaitTime = new(0, 15, 0);

    public static class PullRequestState
    {
        public const string Open = "OPEN";

        public const string Merged = "MERGED";
    }
}
