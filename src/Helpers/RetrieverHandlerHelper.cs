/*
 * Builds REST download descriptors for source files hosted on GitHub or Bitbucket. For GitHub,
 * GetGitHubRestDownloadInformation composes a contents URL, GetGitHubFileDownloadInformation
 * fetches that endpoint's JSON to learn the file's download URI and size, and the result is
 * wrapped with a bearer Authorization header. For Bitbucket no request is made: the caller
 * supplies link and size, and only headers are assembled. GitHub lookup failures reach callers as
 * GitHubFileDownloadInformationException.
 */
using Microsoft.Extensions.Logging;
using Jalridex.Mddso.SourceCode.Exceptions.GitHub;
using Jalridex.Mddso.SourceCode.Models.GitHub;
using jalridex.mdcs.common;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Authentication;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Jalridex.Mddso.SourceCode.Helpers;

public class RetrieverHandlerHelper : IRetrieverHandlerHelper
{
    private readonly ILogger<RetrieverHandlerHelper> _logger;

    public RetrieverHandlerHelper(ILogger<RetrieverHandlerHelper> logger)
    {
        _logger = logger;
    }

    public async Task<RestDownloadObjectInformation> GetGitHubRestDownloadInformation(string userToken, string repositoryUrl, string objectPath, CancellationToken cancellationToken)
    {
        // Cancellation is checked before building the URL or opening any connection.
        cancellationToken.ThrowIfCancellationRequested();

        // Contents URL, for example "https://api.github.com/repos/org/repo/contents/src/a.cs",
        // which is passed unchanged to GetAsync.
        string downloadInformationRequestPath = $"{repositoryUrl}/contents/{objectPath}";

        // The ?? guard turns a null lookup result into an exception, so the descriptor below never
        // dereferences null.
        GitHubFileDownloadInformation downloadInformation = await GetGitHubFileDownloadInformation(downloadInformationRequestPath, userToken, cancellationToken) 
            ?? throw new GitHubFileDownloadInformationException("Failed to get GitHub file download information during retry object download");
        // Only an Authorization header is attached here, whereas the Bitbucket descriptor also
        // carries a User-agent header.
        return new RestDownloadObjectInformation
        {
            Headers = new Dictionary<string, string>
            {
                {"Authorization", "Bearer " + userToken}
            },
            DownloadEndpoint = downloadInformation.GitHubFileDownloadUri,
            Length = downloadInformation.GitHubFileSize,
            Protocol = DownloadProtocol.REST
        };
    }

    public async Task<GitHubFileDownloadInformation> GetGitHubFileDownloadInformation(string fileUrl, string token, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();

        // A fresh client is created and disposed per call, so headers added to
        // DefaultRequestHeaders apply only to this single request.
        using (HttpClient httpClient = new())
        {
            // The GitHub REST API rejects requests that carry no User-Agent header.
            httpClient.DefaultRequestHeaders.Add("User-Agent", "MDSecureSupplyChain");
            httpClient.DefaultRequestHeaders.Add("Authorization", "Bearer " + token);

            try
            {
                HttpResponseMessage response = await httpClient.GetAsync(fileUrl, cancellationToken) ?? throw new GitHubFileDownloadInformationException("Failed to send HttpClient GET request");

                // A non-2xx status throws HttpRequestException, which the matching catch below
                // logs and wraps.
                response.EnsureSuccessStatusCode();

                // Malformed JSON throws JsonException; a literal null body throws here, is caught
                // by the GitHubFileDownloadInformationException handler and is wrapped a second
                // time.
                GitHubFileDownloadInformation fileDownloadInformation = await response.Content.ReadFromJsonAsync<GitHubFileDownloadInformation>(cancellationToken)
                    ?? throw new GitHubFileDownloadInformationException("Failed to get properties from http response, they have not been found or are null.");

                // Only the download URI and size are copied into a new object, so no other
                // deserialized fields are returned.
                return new GitHubFileDownloadInformation
                {
                    GitHubFileDownloadUri = fileDownloadInformation.GitHubFileDownloadUri,
                    GitHubFileSize = fileDownloadInformation.GitHubFileSize,
                };
            }
            catch(JsonException jsonException)
            {
                _logger.LogError (jsonException, "Failed to deserialize GitHub file download information. Details: {ExceptionDetails}", jsonException.Message);
                throw new GitHubFileDownloadInformationException($"Failed to deserialize GitHub file download information. Details: {jsonException.Message}", jsonException);
            }
            catch (HttpRequestException httpRequestException)
            {
                _logger.LogError(httpRequestException, "Failed getting GitHub file information from file url. Details: {ExceptionDetails}", httpRequestException.Message);
                throw new GitHubFileDownloadInformationException($"Failed getting GitHub file information from file url. Details: {httpRequestException.Message}", httpRequestException);
            }
            catch (GitHubFileDownloadInformationException gitHubFileDownloadInformationException)
            {
                _logger.LogError(gitHubFileDownloadInformationException, "Failed to obtain GitHub file download information. Details: {ExceptionDetails}", gitHubFileDownloadInformationException.Message);
                throw new GitHubFileDownloadInformationException($"Failed to obtain GitHub file download information", gitHubFileDownloadInformationException);
            }
            catch (Exception exception)
            {
                // This handler also receives OperationCanceledException raised by GetAsync or
                // ReadFromJsonAsync, so callers see cancellation wrapped in
                // GitHubFileDownloadInformationException; unlike the other handlers it logs
                // nothing.
                throw new GitHubFileDownloadInformationException($"Failed to obtain GitHub file download information. Details: {exception.Message}", exception);
            }
        }
    }

    /// <summary>
    /// Pure construction with no network call; size is passed through unchecked. With
    /// authenticationScheme "Bearer" and userToken "abc", the Authorization value becomes "Bearer
    /// abc".
    /// </summary>
    public RestDownloadObjectInformation GetBitbucketRestDownloadInformation(string authenticationScheme, string userToken, string downloadLink, long size)
    {
        return new RestDownloadObjectInformation
        {
            Headers = new Dictionary<string, string>
            {
                { "User-agent", "MDSecureSupplyChain" },
                { "Authorization", $"{authenticationScheme} {userToken}" }
            },
            DownloadEndpoint = new Uri(downloadLink),
            Length = size,
            Protocol = DownloadProtocol.REST
        };
    }
}
