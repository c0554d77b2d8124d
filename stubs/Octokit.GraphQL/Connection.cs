// Replacement of Octokit.GraphQL (GitHub's GraphQL client), which no package registry serves here. It
// covers only the members src/ calls: the connection, which posts a compiled query to the GitHub GraphQL
// endpoint, and ConnectionExtensions.Run, which maps the answer back. The endpoint is the one given, else the
// setting GITHUB_GRAPHQL_URL, by default https://api.github.com/graphql (the real library's default address).
using System.Net.Http.Headers;
using System.Text;

namespace Octokit.GraphQL;

public interface IConnection
{
    /// <summary>Posts a request payload ({"query":...,"variables":...}) and returns the answer's body.</summary>
    Task<string> Run(string query, CancellationToken cancellationToken = default);
}

public class Connection : IConnection
{
    private const string DefaultGraphQLUrl = "https://api.github.com/graphql";
    private static readonly HttpClient HttpClient = new();

    private readonly ProductHeaderValue _productInformation;
    private readonly string _token;
    private readonly Uri _uri;

    public Connection(ProductHeaderValue productInformation, string token)
    {
        _productInformation = productInformation ?? throw new ArgumentNullException(nameof(productInformation));
        _token = token ?? throw new ArgumentNullException(nameof(token));
        var url = Environment.GetEnvironmentVariable("GITHUB_GRAPHQL_URL");
        _uri = new Uri(string.IsNullOrWhiteSpace(url) ? DefaultGraphQLUrl : url);
    }

    /// <summary>A connection to another endpoint, such as an Enterprise server's /api/graphql.</summary>
    public Connection(ProductHeaderValue productInformation, Uri uri, string token)
        : this(productInformation, token)
    {
        _uri = uri ?? throw new ArgumentNullException(nameof(uri));
    }

    public async Task<string> Run(string query, CancellationToken cancellationToken = default)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, _uri);
        request.Content = new StringContent(query, Encoding.UTF8, "application/json");
        request.Headers.Authorization = new AuthenticationHeaderValue("bearer", _token);
        request.Headers.UserAgent.Add(new ProductInfoHeaderValue(_productInformation.Name, null));
        request.Headers.UserAgent.Add(new ProductInfoHeaderValue("Octokit.GraphQL", null));

        using var response = await HttpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
    }
}

/// <summary>The product sent in the User-Agent header.</summary>
public class ProductHeaderValue
{
    public ProductHeaderValue(string name)
    {
        Name = name;
    }

    public string Name { get; }
}

public static class ConnectionExtensions
{
    public static Task<T> Run<T>(
        this IConnection connection,
        ICompiledQuery<T> query,
        CancellationToken cancellationToken = default)
    {
        return query.Execute(connection, cancellationToken);
    }
}
