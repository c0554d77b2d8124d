/*
 * Sends WebDAV requests to an SVN server over HTTP: a PROPFIND for a path and an OPTIONS probe of
 * the server root. Each call gets a fresh HttpClient from the factory, sets Basic authorization
 * from the credentials, and disposes the client when the call ends. Only basic
 * username-and-password credentials are accepted. Other types throw NotSupportedException before
 * any request goes out.
 */
using Microsoft.Extensions.Logging;

using Jalridex.Mddso.SourceCode.Constants;
using Jalridex.Mddso.SourceCode.Factories.Svn;
using Jalridex.Mddso.SourceCode.Models.Svn;

using System.Net.Http.Headers;
using System.Text;

namespace Jalridex.Mddso.SourceCode.Clients.Svn;

public sealed class SvnClient : ISvnClient
{
    private readonly ISvnClientFactory _svnClientFactory;
    private readonly ILogger<SvnClient> _logger;

    public SvnClient(ISvnClientFactory svnClientFactory, ILogger<SvnClient> logger)
    {
        _svnClientFactory = svnClientFactory;
        _logger = logger;
    }

    /// <summary>
    /// Returns the raw response body unparsed. On a failing status it reads the error body, logs it
    /// and throws HttpRequestException carrying both the status code and that body.
    /// </summary>
    public async Task<string> SendPropFindRequest(SvnCredentialsMessage credentials, string path, CancellationToken cancellationToken = default)
    {
        using var client = CreateHttpClient(credentials);
        var request = CreatePropFindRequest(credentials, path);

        var response = await client.SendAsync(request, cancellationToken);

        if (!response.IsSuccessStatusCode)
        {
            var error = await response.Content.ReadAsStringAsync(cancellationToken);

            _logger.LogError("SVN PROPFIND request failed. StatusCode: {StatusCode}, Error: {Error}", response.StatusCode, error);
            throw new HttpRequestException($"SVN Request failed with status code {response.StatusCode}. Error: {error}");
        }

        return await response.Content.ReadAsStringAsync(cancellationToken);
    }

    /// <summary>
    /// Reports only whether OPTIONS on the domain root returned a success status. Network errors
    /// and unsupported credential types are not caught and propagate to the caller.
    /// </summary>
    public async Task<bool> CheckConnection(SvnCredentialsMessage credentials, CancellationToken cancellationToken = default)
    {
        using var client = CreateHttpClient(credentials);

        var uri = BuildUri(credentials.Domain, "");
        var response = await client.SendAsync(new HttpRequestMessage(HttpMethod.Options, uri), cancellationToken);

        return response.IsSuccessStatusCode;
    }

    private HttpClient CreateHttpClient(SvnCredentialsMessage credentials)
    {
        var client = _svnClientFactory.CreateClient();

        if (credentials is SvnBasicAuthCredentialsMessage basic)
        {
            // Username and password are joined with a colon, ASCII-encoded and Base64-encoded, as
            // the Basic scheme expects.
            var encodedCredentials = Convert.ToBase64String(Encoding.ASCII.GetBytes($"{basic.Username}:{basic.Password}"));
            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", encodedCredentials);
        }
        else
        {
            throw new NotSupportedException($"Credential type {credentials.CredentialsType} is not supported");
        }

        return client;
    }

    /// <summary>
    /// Joins the two parts with exactly one slash: a domain ending in "repo/" and a path "/trunk"
    /// give "repo/trunk". An empty path leaves the domain with a single trailing slash. The domain
    /// must be absolute, or the Uri constructor throws.
    /// </summary>
    private static Uri BuildUri(string domain, string path)
    {
        return new Uri(domain.TrimEnd('/') + "/" + path.TrimStart('/'));
    }

    /// <summary>
    /// Adds the Depth header from SvnConstants.DefaultDepth to each request, which sets how far
    /// below the path the server reports properties.
    /// </summary>
    private static HttpRequestMessage CreatePropFindRequest(SvnCredentialsMessage credentials, string path)
    {
        return new HttpRequestMessage(DavHttpMethods.PropFind, BuildUri(credentials.Domain, path))
        {
            Headers = { { "Depth", SvnConstants.DefaultDepth } }
        };
    }

}
