using Polly.Retry;

namespace Jalridex.Mddso.SourceCode.Classes;

/// <summary>
/// A host's HttpClient together with the retry policy its GET requests go through.
/// </summary>
public sealed class HttpClientRetryHandler(HttpClient bitbucketHttpClient, RetryPolicyResult retryPolicyResult)
{
    public HttpClient BitbucketHttpClient { get; } = bitbucketHttpClient;

    public RetryPolicyResult RetryPolicyResult { get; } = retryPolicyResult;
}

/// <summary>
/// A retry policy and the messages its retries wrote, for the error of the last attempt.
/// </summary>
public sealed record RetryPolicyResult(AsyncRetryPolicy<HttpResponseMessage> Policy, List<string> ErrorMessages);
