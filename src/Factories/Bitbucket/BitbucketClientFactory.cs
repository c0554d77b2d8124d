using System;
using System.Net.Http;
using System.Net.Http.Headers;
using Mddso.Common.Classes;
using Jalridex.Mddso.SourceCode.Clients.Bitbucket;
using Jalridex.Mddso.SourceCode.Clients.Bitbucket.Cloud;
using Jalridex.Mddso.SourceCode.Clients.Bitbucket.DataCenter;
using Jalridex.Mddso.SourceCode.Constants;
using Jalridex.Mddso.SourceCode.Models.Bitbucket;
using Jalridex.Mddso.SourceCode.Exceptions.Bitbucket;
using System.Text;

namespace Jalridex.Mddso.SourceCode.Factories.Bitbucket;

/// <summary>
/// Builds Bitbucket Cloud or Data Center clients on named HttpClients from IHttpClientFactory.
/// </summary>
public sealed class BitbucketClientFactory(IHttpClientFactory httpClientFactory) : IBitbucketClientFactory
{
    /// <inheritdoc />
    public IBitbucketClient CreateBitbucketClient(BitbucketCredentialsMessage storageCredentials, string productHeaderValue)
    {
        // Unknown credential subtypes throw BitbucketClientException.
        return storageCredentials switch
        {
            BitbucketCloudCredentialsMessage cloudCredentials => CreateBitbucketCloudClient(cloudCredentials, productHeaderValue),
            BitbucketDataCenterCredentialsMessage dataCenterCredentials => CreateBitbucketDataCenterClient(dataCenterCredentials, productHeaderValue),
            _ => throw new BitbucketClientException("Unsupported Bitbucket credentials type provided!")
        };
    }

    /// <summary>
    /// Creates a new instance of <see cref="BitbucketCloudClient"/>
    /// </summary>
    /// <param name="storageCredentials">Bitbucket Cloud Access Credential</param>
    /// <param name="productHeaderValue">API Key</param>
    /// <returns><see cref="BitbucketCloudClient"/> instance.</returns>
    private BitbucketCloudClient CreateBitbucketCloudClient(BitbucketCloudCredentialsMessage storageCredentials, string productHeaderValue)
    {
        // Cloud always targets the fixed public API URL. The stored domain is not read on this
        // path.
        var httpClient = CreateBitbucketCloudHttpClient(BitbucketConstants.BitbucketCloudApiUrl, productHeaderValue, storageCredentials.Email, storageCredentials.ApiToken);

        // Both the email and the API token must be non-empty, or the client is rejected.
        if (string.IsNullOrEmpty(storageCredentials.Email) || string.IsNullOrEmpty(storageCredentials.ApiToken))
        {
            throw new BitbucketClientException("Invalid basic authentication for Bitbucket Cloud!");

        }

        return new BitbucketCloudClient(httpClient);
    }

    /// <summary>
    /// Creates a new instance of <see cref="BitbucketDataCenterClient"/>
    /// </summary>
    /// <param name="storageCredentials">Bitbucket Data Center Access Credential</param>
    /// <param name="productHeaderValue">API Key</param>
    /// <returns><see cref="BitbucketDataCenterClient"/> instance.</returns>
    private BitbucketDataCenterClient CreateBitbucketDataCenterClient(BitbucketDataCenterCredentialsMessage storageCredentials, 
        string productHeaderValue)
    {
        
        // Checked first because the HttpClient base address is built from this value.
        if (string.IsNullOrEmpty(storageCredentials.Domain))
        {
            throw new BitbucketClientException("Bitbucket DataCenter domain cannot be null or empty !");
        }

        var isUri = Uri.TryCreate(storageCredentials.Domain, UriKind.Absolute, out var uri);
        
        // Only absolute http or https URLs pass. Other schemes, such as ftp, are rejected. &&
        // binds before ||, so the scheme test means neither http nor https.
        if (uri == null || !isUri || uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp)
        {
            throw new BitbucketClientException("Invalid domain url provided for Bitbucket DataCenter !");
        }

        var httpClient = CreateBitbucketDataCenterHttpClient(storageCredentials.Domain, productHeaderValue, storageCredentials.AccessToken);

        return new BitbucketDataCenterClient(httpClient);
    }

    /// <summary>
    /// Creates a new instance of <see cref="HttpClient"/>.
    /// Note: This method is intended solely for the Bitbucket Cloud client.
    /// For the Bitbucket DataCenter client, please use the <see cref="CreateBitbucketDataCenterHttpClient"/> method.
    /// </summary>
    /// <param name="baseUri">Bitbucket Host url</param>
    /// <param name="productHeaderValue">API Key</param>
    /// <param name="username">Bitbucket user name</param>
    /// <param name="appPassword">Bitbucket app password</param>
    /// <returns>A new <see cref="HttpClient"/> instance for Bitbucket Cloud.</returns>
    private HttpClient CreateBitbucketCloudHttpClient(string baseUri, string productHeaderValue, string username, string appPassword)
    {
        // The names must match registrations made with IHttpClientFactory. An unregistered name
        // yields a client with default settings.
        var client = CommonEnvironmentVariables.IsSslCertificateValidationIgnored
            ? httpClientFactory.CreateClient("InsecureClient")
            : httpClientFactory.CreateClient("SecureClient");

        // A missing trailing slash is added so relative paths resolve under the whole base path
        // rather than replacing its last segment.
        client.BaseAddress = new Uri(baseUri + (baseUri.EndsWith('/') ? "" : "/"));
        // ParseAdd throws FormatException if the value is not a valid User-Agent product.
        client.DefaultRequestHeaders.UserAgent.ParseAdd(productHeaderValue);

        
        // Without a password the user name is sent as a bearer token, otherwise basic authentication is used.
        if (string.IsNullOrWhiteSpace(appPassword))
        {
            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", username);
        }
        else
        {
            // Basic credentials are the base64 of "user:password", e.g. "a:b" becomes "YTpi".
            // ASCII encoding turns non-ASCII characters into '?'.
            var byteArray = Encoding.ASCII.GetBytes($"{username}:{appPassword}");
            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(byteArray));
        }

        // Accept is added to the default headers, so every request made with this client asks for
        // JSON.
        client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

        return client;
    }

    /// <summary>
    /// Creates a new instance of <see cref="HttpClient"/>.
    /// Note: This method is intended solely for the Bitbucket DataCenter client.
    /// For the Bitbucket Cloud client, please use the <see cref="CreateBitbucketCloudHttpClient"/> method.
    /// </summary>
    /// <param name="baseUri">Bitbucket Host url</param>
    /// <param name="productHeaderValue">API Key</param>
    /// <param name="accessToken">AccessToken</param>
    /// <returns>A new <see cref="HttpClient"/> instance for Bitbucket DataCenter.</returns>
    private HttpClient CreateBitbucketDataCenterHttpClient(string baseUri, string productHeaderValue, string accessToken)
    {
        var client = CommonEnvironmentVariables.IsSslCertificateValidationIgnored
            ? httpClientFactory.CreateClient("InsecureClient")
            : httpClientFactory.CreateClient("SecureClient");

        client.BaseAddress = new Uri(baseUri + (baseUri.EndsWith('/') ? "" : "/"));
        client.DefaultRequestHeaders.UserAgent.ParseAdd(productHeaderValue);

        // Data Center always uses the access token as a bearer token. An empty token is not
        // rejected here.
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);

        client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

        return client;
    }
}
