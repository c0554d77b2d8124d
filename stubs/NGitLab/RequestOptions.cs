// Replacement of NGitLab (the GitLab REST v4 client), which no package registry serves here. It covers
// only the members src/ calls: the options a caller subclasses to hook every HttpWebRequest.
using System.Net;

namespace NGitLab;

/// <summary>How requests to the GitLab server are retried and sent; each HTTP call goes through it.</summary>
public class RequestOptions
{
    public RequestOptions(int retryCount, TimeSpan retryInterval, bool isIncremental = true)
    {
        RetryCount = retryCount;
        RetryInterval = retryInterval;
        IsIncremental = isIncremental;
    }

    public int RetryCount { get; set; }

    public TimeSpan RetryInterval { get; set; }

    public bool IsIncremental { get; set; }

    public TimeSpan HttpClientTimeout { get; set; } = TimeSpan.FromMinutes(5);

    /// <summary>Retries safe requests that failed with a server error or a timeout.</summary>
    public virtual bool ShouldRetry(Exception ex, int retryNumber)
    {
        return ex is GitLabException { MethodType: "GET" or "HEAD" or "OPTIONS" } gitLabException
               && (gitLabException.StatusCode >= HttpStatusCode.InternalServerError
                   || gitLabException.StatusCode == HttpStatusCode.RequestTimeout);
    }

    public virtual WebResponse GetResponse(HttpWebRequest request)
    {
        return request.GetResponse();
    }

    public virtual async Task<WebResponse> GetResponseAsync(HttpWebRequest request, CancellationToken cancellationToken)
    {
        await using var registration = cancellationToken.Register(request.Abort);
        try
        {
            return await request.GetResponseAsync().ConfigureAwait(false);
        }
        catch (WebException) when (cancellationToken.IsCancellationRequested)
        {
            throw new OperationCanceledException(cancellationToken);
        }
    }
}

public class GitLabException : Exception
{
    public GitLabException()
    {
    }

    public GitLabException(string message)
        : base(message)
    {
    }

    public GitLabException(string message, Exception innerException)
        : base(message, innerException)
    {
    }

    public HttpStatusCode StatusCode { get; set; }

    public string? MethodType { get; set; }

    public string? ErrorMessage { get; set; }
}
