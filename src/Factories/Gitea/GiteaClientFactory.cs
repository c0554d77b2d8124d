/*
 * Builds Gitea API clients that authenticate with a personal access token, on an HTTP client taken
 * from the shared provider.
 */
using System;
using System.Net.Http.Headers;
using Microsoft.Extensions.Logging;
using Mddso.Common;
using Mddso.Common.Helpers.SourceCode;
using Jalridex.Mddso.SourceCode.Clients.Gitea;
using Jalridex.Mddso.SourceCode.Models.Gitea;

namespace Jalridex.Mddso.SourceCode.Factories.Gitea;

public sealed class GiteaClientFactory(
    IHttpClientProvider httpClientProvider,
    ILogger<GiteaClient> logger) : IGiteaClientFactory
{
    public IGiteaClient CreateClient(
        GiteaCredentialsMessage storageCredentials,
        CancellationToken cancellationToken = default)
    {

        // Only personal-token credentials are accepted; any other subtype throws
        // NotSupportedException naming the actual type.
        if (storageCredentials is not GiteaPersonalTokenCredentialsMessage patCredentials)
        {
            throw new NotSupportedException(
                $"The provided Gitea credentials type '{storageCredentials.GetType().Name}' is not supported.");
        }

        var httpClient = httpClientProvider.GetHttpClient();
        // The trailing slash makes relative request paths append to the domain instead of
        // replacing its last path segment.
        httpClient.BaseAddress = new Uri(SourceCodeHelper.NormalizeDomain(patCredentials.Domain, false) + "/");
        // The Authorization header is sent with the scheme "token" rather than Bearer.
        httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue(
            "token",
            patCredentials.AccessToken);

        return new GiteaClient(httpClient, patCredentials, logger);
    }
}
