// Replacement of NGitLab (the GitLab REST v4 client), which no package registry serves here. It covers
// only the members src/ calls: projects by id, the branch list of a repository and merge request
// creation, sent to {hostUrl}/api/v4 with the token as a Bearer header. Every request goes through
// RequestOptions.GetResponse / GetResponseAsync, so a subclass can hook each HttpWebRequest.
using System.Net;
using System.Text;
using System.Text.Json;
using NGitLab.Models;

namespace NGitLab;

public interface IGitLabClient
{
    IProjectClient Projects { get; }

    IRepositoryClient GetRepository(ProjectId projectId);

    IMergeRequestClient GetMergeRequest(ProjectId projectId);
}

public interface IProjectClient
{
    Project GetById(long id, SingleProjectQuery query);

    Task<Project> GetByIdAsync(long id, SingleProjectQuery query, CancellationToken cancellationToken = default);
}

public interface IRepositoryClient
{
    IBranchClient Branches { get; }
}

public interface IBranchClient
{
    /// <summary>Every branch; the pages are fetched as the sequence is enumerated.</summary>
    IEnumerable<Branch> All { get; }
}

public interface IMergeRequestClient
{
    MergeRequest Create(MergeRequestCreate mergeRequest);
}

public class GitLabClient : IGitLabClient
{
    private readonly GitLabApi _api;

    public GitLabClient(string hostUrl, string apiToken, RequestOptions options)
    {
        if (string.IsNullOrEmpty(hostUrl))
            throw new ArgumentException("HostUrl is mandatory", nameof(hostUrl));
        if (string.IsNullOrEmpty(apiToken))
            throw new ArgumentException("ApiToken is mandatory", nameof(apiToken));

        _api = new GitLabApi(hostUrl, apiToken, options ?? throw new ArgumentNullException(nameof(options)));
        Projects = new ProjectClient(_api);
    }

    public IProjectClient Projects { get; }

    public IRepositoryClient GetRepository(ProjectId projectId) => new RepositoryClient(_api, projectId);

    public IMergeRequestClient GetMergeRequest(ProjectId projectId) => new MergeRequestClient(_api, projectId);
}

internal sealed class ProjectClient(GitLabApi api) : IProjectClient
{
    /// <summary>
    /// Both overloads ignore query in this stub, unlike NGitLab, which turns its options into
    /// query-string parameters of the request.
    /// </summary>
    public Project GetById(long id, SingleProjectQuery query) =>
        api.Get<Project>($"/projects/{id}");

    public Task<Project> GetByIdAsync(long id, SingleProjectQuery query, CancellationToken cancellationToken = default) =>
        api.GetAsync<Project>($"/projects/{id}", cancellationToken);
}

internal sealed class RepositoryClient(GitLabApi api, ProjectId projectId) : IRepositoryClient
{
    public IBranchClient Branches => new BranchClient(api, $"/projects/{projectId.ValueAsUriParameter()}/repository/branches");
}

internal sealed class BranchClient(GitLabApi api, string path) : IBranchClient
{
    public IEnumerable<Branch> All => api.GetAll<Branch>(path);
}

internal sealed class MergeRequestClient(GitLabApi api, ProjectId projectId) : IMergeRequestClient
{
    public MergeRequest Create(MergeRequestCreate mergeRequest) =>
        api.Post<MergeRequest>($"/projects/{projectId.ValueAsUriParameter()}/merge_requests", mergeRequest);
}

/// <summary>The HTTP side: builds each HttpWebRequest, hands it to the RequestOptions and reads JSON.</summary>
internal sealed class GitLabApi
{
    private const int PageSize = 100;
    private static readonly TimeSpan RequestTimeout = TimeSpan.FromMinutes(5);
    private readonly string _apiUrl;
    private readonly string _token;
    private readonly RequestOptions _options;

    public GitLabApi(string hostUrl, string token, RequestOptions options)
    {
        var host = hostUrl.TrimEnd('/');
        _apiUrl = host.EndsWith("/api/v4", StringComparison.OrdinalIgnoreCase) ? host : host + "/api/v4";
        _token = token;
        _options = options;
    }

    public T Get<T>(string path)
    {
        using var response = Send("GET", _apiUrl + path, null);
        return Read<T>(response);
    }

    public async Task<T> GetAsync<T>(string path, CancellationToken cancellationToken)
    {
        var request = CreateRequest("GET", _apiUrl + path);
        try
        {
            using var response = await _options.GetResponseAsync(request, cancellationToken).ConfigureAwait(false);
            return Read<T>(response);
        }
        catch (WebException ex) when (ex.Response is HttpWebResponse)
        {
            throw ToGitLabException("GET", request.RequestUri, ex);
        }
    }

    /// <summary>Pages of <see cref="PageSize"/> items, following the Link header's rel="next".</summary>
    public IEnumerable<T> GetAll<T>(string path)
    {
        string? url = $"{_apiUrl}{path}{(path.Contains('?') ? '&' : '?')}per_page={PageSize}";
        while (url != null)
        {
            List<T> items;
            string? next;
            using (var response = Send("GET", url, null))
            {
                items = Read<List<T>>(response);
                next = NextPageUrl(response.Headers["Link"]);
            }

            foreach (var item in items)
                yield return item;
            url = next;
        }
    }

    public T Post<T>(string path, object body)
    {
        using var response = Send("POST", _apiUrl + path, JsonSerializer.SerializeToUtf8Bytes(body, body.GetType()));
        return Read<T>(response);
    }

    private HttpWebResponse Send(string method, string url, byte[]? body)
    {
        var request = CreateRequest(method, url);
        try
        {
            if (body != null)
            {
                request.ContentType = "application/json";
                request.ContentLength = body.Length;
                using var stream = request.GetRequestStream();
                stream.Write(body);
            }

            return (HttpWebResponse)_options.GetResponse(request);
        }
        catch (WebException ex) when (ex.Response is HttpWebResponse)
        {
            throw ToGitLabException(method, request.RequestUri, ex);
        }
    }

    private HttpWebRequest CreateRequest(string method, string url)
    {
#pragma warning disable SYSLIB0014 // NGitLab's hook (RequestOptions) is defined on HttpWebRequest.
        var request = WebRequest.CreateHttp(url);
#pragma warning restore SYSLIB0014
        request.Method = method;
        request.Accept = "application/json";
        request.Headers[HttpRequestHeader.Authorization] = "Bearer " + _token;
        request.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
        request.Timeout = (int)RequestTimeout.TotalMilliseconds;
        return request;
    }

    private static T Read<T>(WebResponse response)
    {
        using var stream = response.GetResponseStream();
        return JsonSerializer.Deserialize<T>(stream)
               ?? throw new GitLabException($"GitLab returned an empty body for {response.ResponseUri}");
    }

    private static GitLabException ToGitLabException(string method, Uri uri, WebException ex)
    {
        using var response = (HttpWebResponse)ex.Response!;
        string body;
        using (var reader = new StreamReader(response.GetResponseStream()))
            body = reader.ReadToEnd();
        return new GitLabException($"GitLab server returned an error ({response.StatusCode}): {body}. Request: {method} {uri}", ex);
    }

    /// <summary>Reads the rel="next" target of a Link header: &lt;url&gt;; rel="next", &lt;url&gt;; rel="last".</summary>
    private static string? NextPageUrl(string? linkHeader)
    {
        if (string.IsNullOrEmpty(linkHeader))
            return null;

        foreach (var link in linkHeader.Split(','))
        {
            var parts = link.Split(';');
            if (parts.Skip(1).Any(p => p.Trim().Equals("rel=\"next\"", StringComparison.OrdinalIgnoreCase)))
                return parts[0].Trim().TrimStart('<').TrimEnd('>');
        }

        return null;
    }
}
