/*
 * Builds Azure DevOps clients on an HTTP client from the shared provider. It sets a five-minute
 * timeout and Basic authentication from the personal access token before handing the client to
 * AzureDevOpsClient.
 */
using Mddso.Common;
using Mddso.Common.Classes;
using Microsoft.Extensions.Logging;
using Jalridex.Mddso.SourceCode.Clients.AzureDevOps;
using Jalridex.Mddso.SourceCode.Models.AzureDevOps;
using System;
using System.Net.Http.Headers;

namespace Jalridex.Mddso.SourceCode.Factories.AzureDevOps;

public sealed class AzureDevOpsClientFactory(IHttpClientProvider httpClientProvider, ILogger<AzureDevOpsClient> logger) : IAzureDevOpsClientFactory
{
    public IAzureDevOpsClient CreateClient(AzureDevOpsCredentialsMessage credentials, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(credentials, nameof(credentials));

        var httpClient = httpClientProvider.GetHttpClient();
        httpClient.Timeout = TimeSpan.FromMinutes(5);

        // The user name is left empty. For example, token abc becomes the string ":abc", and that
        // string is Base64-encoded into the Basic header.
        var byteArray = System.Text.Encoding.ASCII.GetBytes($":{credentials.AccessToken}");
        httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(byteArray));
        
        return new AzureDevOpsClient(httpClient, credentials, logger);
    }
}
