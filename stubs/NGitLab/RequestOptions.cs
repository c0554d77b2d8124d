// Replacement of NGitLab (the GitLab REST v4 client), which no package registry serves here. It covers
// only the members src/ calls: the options a caller subclasses to hook every HttpWebRequest.
using System.Net;

namespace NGitLab;

/// <summary>How requests to the GitLab server are sent; each HTTP call goes through it. src/ asks for no
/// retries (retryCount 0), so this replacement makes none.</summary>
public class RequestOptions
{
    public RequestOptions(int retryCount, TimeSpan retryInterval, bool isIncremental)
    {
        if (retryCount != 0)
            throw new NotSupportedException("This replacement of NGitLab makes no retries.");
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
    public GitLabException(string message)
        : base(message)
    {
    }

    public GitLabException(string message, Exception innerException)
        : base(message, innerException)
    {
    }
}
