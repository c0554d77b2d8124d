/*
 * Turns Bitbucket discovery data into directory details, builds archive names and authorization
 * values, and runs retried GET requests with JSON deserialization. BuildRetryPolicy returns a
 * policy together with a message list that its retry callback fills. GetAsync runs each request
 * through that policy and, on final failure, puts the collected messages into the thrown
 * exception. CheckBitbucketHttpClient rejects a client that has no base address or authorization
 * header, and sets its timeout.
 */
using System.Net.Http.Headers;
using Mddso.Common.Extensions;
using Mddso.Common.Models;
using Mddso.Common.Services.Interfaces;
using jalridex.mdcs.common;
using Polly;
using Polly.Contrib.WaitAndRetry;
using Polly.Retry;
using Jalridex.Mddso.SourceCode.Classes;
using Jalridex.Mddso.SourceCode.Clients.Bitbucket;
using Jalridex.Mddso.SourceCode.Constants;
using Jalridex.Mddso.SourceCode.Exceptions;
using Jalridex.Mddso.SourceCode.Exceptions.Bitbucket;
using Jalridex.Mddso.SourceCode.Models.Bitbucket;
using System.Text.Json;
using Mddso.Common.Helpers;
using Mddso.Common.Data.Projections;
using Mddso.Common.Events.Discovery;

namespace Jalridex.Mddso.SourceCode.Helpers.Bitbucket;

public static class BitbucketClientHelper
{
    public static string GenerateFilename(IBitbucketIdentity repoIdentity, string reference, ArchiveType archiveType)
    {
        // Slashes in the owner filter and the reference become underscores so the name stays one
        // path segment; owner "team/proj", slug "api", reference "feature/x" and a ".zip" extension
        // give "team_proj_api_feature_x.zip".
        return $"{repoIdentity.GetRepositoryOwnerFilter().Replace('/', '_')}_{repoIdentity.GetRepositorySlug()}_{reference.Replace('/', '_')}{archiveType.GetExtension()}";
    }

    /// <summary>
    /// Joins the client's scheme and credential with a single space, which is the form of an HTTP
    /// Authorization header value.
    /// </summary>
    public static string GenerateAuthorizationInformation(IBitbucketClient bitbucketClient)
    {
        return bitbucketClient.GetScheme() + " " + bitbucketClient.GetCredential();
    }

    public static BitbucketDirectoryDetails GetBitbucketDirectoryDetails(DiscoveryData discoveryData, ScanCompositeProjectionSql scanComposite)
    {
        // A null DiscoveryInformation falls to the outer default arm and throws, as does any mode
        // other than Storage or Directory. In Storage mode the storage-specific data is cast to
        // BitbucketDiscoveryData, so any other type there fails with an InvalidCastException.
        return discoveryData.DiscoveryInformation switch
        {
            { } di => di.DiscoveryMode switch
            {
                DiscoveryMode.Storage => CreateStorageDirectoryDetails((BitbucketDiscoveryData)discoveryData.StorageSpecificDiscoveryData),
                DiscoveryMode.Directory => GetDirectoryDiscoveryInformation(discoveryData, scanComposite),
                _ => throw new DiscoveryException($"Unexpected discovery information: {di.GetType()}"),
            },
            _ => throw new DiscoveryException($"Unexpected discovery information: {discoveryData.DiscoveryInformation?.GetType()}"),
        };
    }

    private static BitbucketDirectoryDetails GetDirectoryDiscoveryInformation(DiscoveryData discoveryData, ScanCompositeProjectionSql scanComposite)
    {
        var directoryDiscoveryInformation = (DirectoryDiscoveryInformation)discoveryData.DiscoveryInformation;
        // Property matching is case-insensitive. A missing DirectoryDetails string and a JSON
        // literal null both end in DiscoveryException, while malformed JSON surfaces as the
        // serializer's JsonException.
        var directoryDetails = JsonSerializer.Deserialize<BitbucketDirectoryDetails>(directoryDiscoveryInformation.DirectoryDetails ?? throw new DiscoveryException("DirectoryDetails is empty!"), JsonSerializerHelper.CaseInsensitiveSerializerOptions)
                               ?? throw new DiscoveryException("Unable to deserialize discovery information");

        // overwrite repository branch with a possible scan time configured reference
        return directoryDetails with
        {
            Branch = scanComposite.RepositoryReference ?? directoryDetails.Branch,
        };
    }

    /// <summary>
    /// Only the decoded shape of the ID is checked. RepositoryId is kept in its Base64 form, and
    /// Path and LinkSelf start empty.
    /// </summary>
    private static BitbucketDirectoryDetails CreateStorageDirectoryDetails(BitbucketDiscoveryData bitbucketDiscoveryData)
    {
        if (string.IsNullOrWhiteSpace(bitbucketDiscoveryData.RepositoryId))
        {
            throw new DiscoveryException("Empty bitbucket RepositoryID received!");
        }

        var decodedRepositoryId = bitbucketDiscoveryData.RepositoryId.DecodeFromBase64();
        // Splitting on '/' must give two or three segments. 'a/b' gives 2 and 'a/b/c' gives 3, so
        // both pass. 'a' gives 1 and 'a/b/c/d' gives 4, so both fail. A trailing slash counts as
        // an extra empty segment.
        var itemsInPath = decodedRepositoryId.Split('/').Length;
        var isValidPath = itemsInPath <= 3 && itemsInPath > 1;
        if (!isValidPath)
        {
            throw new DiscoveryException("Invalid bitbucket RepositoryID, it must include either 1 or 2 / characters but we got: " + decodedRepositoryId);
        }

        return new BitbucketDirectoryDetails
        {
            RepositoryId = bitbucketDiscoveryData.RepositoryId,
            Branch = bitbucketDiscoveryData.Branch,
            Path = string.Empty,
            LinkSelf = ""
        };
    }

    /// <summary>
    /// The callback captures the same list object that is returned, so readers see messages
    /// appended as retries happen, across every execution of this policy instance.
    /// </summary>
    public static RetryPolicyResult BuildRetryPolicy()
    {
        // With Polly's default factor of 2, this gives five waits of 30, 60, 120, 240 and 480
        // seconds, about 15.5 minutes in total before giving up.
        var retryDelays = Backoff.ExponentialBackoff(TimeSpan.FromSeconds(30), retryCount: 5);
        var errorMessages = new List<string>();

        // HttpRequestExceptions and 429 responses are retried, except the socket-level unreachable
        // cases, which propagate at once. Other error statuses are returned without retry.
        var policy = Policy<HttpResponseMessage>
            .Handle<HttpRequestException>(ex => !IsUnreachableException(ex))
            .OrResult(r => r.StatusCode == System.Net.HttpStatusCode.TooManyRequests)
            .WaitAndRetryAsync(retryDelays, (outcome, span, retryAttempt, _) =>
            {
                // Only handled outcomes reach this callback, so any result seen here is a 429.
                // Retry attempts are numbered from 1.
                if (outcome.Exception != null)
                {
                    var errorMessage = outcome.Exception.Message;
                    var message = $"Request failed with exception: {errorMessage}. Waiting {span} before next retry. Retry attempt {retryAttempt}";

                    errorMessages.Add(message);
                }
                else if (!outcome.Result.IsSuccessStatusCode)
                {
                    var reason = outcome.Result.ReasonPhrase ?? "- no ReasonPhrase received -";
                    var statusCode = outcome.Result.StatusCode;
                    var message = $"Request failed with status code: {statusCode}, and fail reason: {reason}. Waiting {span} before next retry. Retry attempt {retryAttempt}";

                    errorMessages.Add(message);
                }
            });

        return new RetryPolicyResult(policy, errorMessages);
    }

    /// <summary>
    /// Returns true only for a SocketException inner exception with one of these five codes. Any
    /// other HttpRequestException counts as reachable and is retried.
    /// </summary>
    private static bool IsUnreachableException(HttpRequestException ex)
    {
        if (ex.InnerException is System.Net.Sockets.SocketException socketEx)
        {
            return socketEx.SocketErrorCode is System.Net.Sockets.SocketError.NetworkUnreachable or
                System.Net.Sockets.SocketError.TimedOut or
                System.Net.Sockets.SocketError.ConnectionRefused or
                System.Net.Sockets.SocketError.HostUnreachable or
                System.Net.Sockets.SocketError.HostNotFound;
        }
        
        return false;
    }

    /// <summary>
    /// Checks run in order: null, then base address, then authorization header, and the first gap
    /// throws. The same instance is then mutated and returned. Setting Timeout after the client has
    /// sent a request throws InvalidOperationException.
    /// </summary>
    public static HttpClient CheckBitbucketHttpClient(HttpClient bitbucketHttpClient)
    {
        if (bitbucketHttpClient == null)
        {
            throw new BitbucketClientException("Internal error: HttpClient instance not provided to BitbucketClient constructor.");
        }

        if (bitbucketHttpClient.BaseAddress == null)
        {
            throw new BitbucketClientException($"Internal error: HttpClient is missing the base address configuration.");
        }

        if (bitbucketHttpClient.DefaultRequestHeaders.Authorization == null)
        {
            throw new BitbucketClientException($"Internal error: HttpClient is missing the authorization headers.");
        }

        // set client Bitbucket scan timeout to 5 minutes
        bitbucketHttpClient.Timeout = TimeSpan.FromMinutes(BitbucketConstants.HttpRequestTimeoutInMinutes);

        return bitbucketHttpClient;
    }

    public static async Task<T> GetAsync<T>(string uri, HttpClientRetryHandler httpClientRetryHandler, CancellationToken cancellationToken = default)
    {
        var retryPolicyResult = httpClientRetryHandler.RetryPolicyResult;
        var bitbucketHttpClient = httpClientRetryHandler.BitbucketHttpClient;

        // When the 429 retries run out, Polly returns the last 429 response, which takes the error
        // branch below. A final exception propagates from here unwrapped.
        using var response = await retryPolicyResult.Policy.ExecuteAsync(async () => await bitbucketHttpClient.GetAsync(uri, cancellationToken));

        if (response.IsSuccessStatusCode)
        {
            var responseBody = await response.Content.ReadAsStringAsync(cancellationToken);

            try
            {
                // A JSON literal null makes Deserialize return null and throws here. That
                // exception is not a JsonException, so the general handler below wraps it.
                return JsonSerializer.Deserialize<T>(responseBody, JsonSerializerHelper.CaseInsensitiveSerializerOptions) ?? throw new BitbucketClientException("Deserialization produced null for HTTP response " + responseBody + " for type: " + typeof(T).FullName);
            }
            catch (JsonException ex)
            {
                throw new BitbucketClientException($"Failed to deserialize HTTP response: {responseBody} for type: {typeof(T).FullName}. Error: {ex.Message}", ex);
            }
            catch (Exception ex)
            {
                throw new BitbucketClientException("An unexpected error occurred while deserializing HTTP response for type: " + typeof(T).FullName + ".", ex);
            }
        }
        else
        {
            var errorMessage = await response.Content.ReadAsStringAsync(cancellationToken);
            // The messages come from the policy's shared list, so they may also hold entries from
            // other calls made with the same policy result.
            var detailedMessage = string.Join(Environment.NewLine, retryPolicyResult.ErrorMessages);
            throw new BitbucketClientException($"Error: {response.StatusCode}, {errorMessage}. Retry errors: {detailedMessage}");
        }
    }
}
