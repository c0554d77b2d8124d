/*
 * Wraps a Bitbucket client and an authenticated HttpClient so that Cloud and Data Center servers
 * look alike to callers. The constructor gets the Bitbucket client from the factory and sets up
 * the HttpClient's base address and auth header from the credentials subtype. The two lookup
 * methods resolve an identity, fetch the repository and return a clone URL. Cloud URLs carry the
 * credentials inside them, while Data Center returns the access token separately.
 * CreatePullRequest skips the Bitbucket client and posts JSON itself through the shared
 * HttpClient, whose base address decides where the relative URLs go.
 */
using Mddso.Common;
using Jalridex.Mddso.SourceCode.Clients.Bitbucket;
using Jalridex.Mddso.SourceCode.Clients.Bitbucket.Cloud;
using Jalridex.Mddso.SourceCode.Clients.Bitbucket.DataCenter;
using Jalridex.Mddso.SourceCode.Exceptions.Bitbucket;
using Jalridex.Mddso.SourceCode.Factories.Bitbucket;
using Jalridex.Mddso.SourceCode.Helpers;
using Jalridex.Mddso.SourceCode.Models.Bitbucket;
using Jalridex.Mddso.SourceCode.Models.Bitbucket.Client;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;

namespace Jalridex.Mddso.SourceCode.Integrations
{
    internal sealed class BitbucketIntegrationClient : IIntegrationClient
    {
        /// <summary>
        /// Its runtime subtype, Cloud or Data Center, chooses the auth scheme here and the clone
        /// URL form in both lookup methods.
        /// </summary>
        private readonly BitbucketCredentialsMessage _credentials;
        private readonly IBitbucketClient _client;
        /// <summary>
        /// Its BaseAddress and default headers are set once in BuildHttpClient, and every request
        /// path below is relative to it.
        /// </summary>
        private readonly HttpClient _httpClient;

        /// <summary>
        /// The credentials field is assigned first because both the factory call and
        /// BuildHttpClient read it.
        /// </summary>
        public BitbucketIntegrationClient(IBitbucketClientFactory factory, BitbucketCredentialsMessage credentials, IHttpClientProvider httpClientProvider)
        {
            _credentials = credentials;
            _client = factory.CreateBitbucketClient(_credentials, "MDSecureSupplyChain");
            _httpClient = BuildHttpClient(_credentials, httpClientProvider);
        }


        public async Task<RepositoryInfo> GetRepositoryById(string repositoryId, CancellationToken cancellationToken = default)
        {
            // Passes false for an id, while GetRepositoryByName passes true when it is given a
            // slash-qualified name.
            IBitbucketIdentity identity = _client.GetIdentity(repositoryId, false);
            var repository = await GetRepository(identity, cancellationToken);

            string cloneUrl = BuildCloneUrl(identity);
            // Data Center returns the plain clone URL with the token as a separate value, and
            // every other credentials type has the auth token put into the URL's user-info and a
            // null token.
            if (_credentials is BitbucketDataCenterCredentialsMessage dataCenterCredentials)
            {
                return new RepositoryInfo(repository.Id, repository.FullName, repository.DefaultBranch, cloneUrl, dataCenterCredentials.AccessToken);
            }

            string authenticatedCloneUrl = RepositoryNameHelper.InjectUserInfo(cloneUrl, RepositoryNameHelper.BuildAuthToken(_credentials));
            return new RepositoryInfo(repository.Id, repository.FullName, repository.DefaultBranch, authenticatedCloneUrl, null);
        }

        public async Task<RepositoryInfo> GetRepositoryByName(string repositoryName, CancellationToken cancellationToken = default)
        {
            IBitbucketIdentity identity;
            BitbucketClientRepository repository;


            // A bare name with no slash is resolved by search, and the first repository whose slug
            // matches it case-insensitively wins.
            if (!repositoryName.Contains('/') && _client is IBitbucketCloudClient cloudClient)
            // Bitbucket Cloud: resolve canonical owner/slug via search
            {
                // Only the single page returned for this search term is examined, so a match on a
                // later page is reported as not found.
                var pageResult = await cloudClient.GetRepositoriesPage(null, null, repositoryName, cancellationToken);
                var matched = pageResult.Repositories?.FirstOrDefault(r =>
                    r.Slug?.Equals(repositoryName, StringComparison.OrdinalIgnoreCase) ?? false);
                // Null is thrown for both a null Repositories list and a list with no slug match.
                if (matched == null)
                    throw new InvalidOperationException($"Bitbucket Cloud repository '{repositoryName}' not found.");
                // The identity is rebuilt from the matched repository's id, so clone URLs use the
                // server's own owner/slug rather than the caller's casing.
                identity = _client.GetIdentity(matched.Id, false);
                repository = matched;
            }
            else if (!repositoryName.Contains('/') && _client is IBitbucketDataCenterClient dataCenterClient)
            // Bitbucket DataCenter: resolve canonical owner/slug via search
            {
                var pageResult = await dataCenterClient.GetRepositoriesPage(null, repositoryName, cancellationToken);
                var matched = pageResult.Repositories?.FirstOrDefault(r =>
                    r.Slug?.Equals(repositoryName, StringComparison.OrdinalIgnoreCase) ?? false);
                if (matched == null)
                    throw new InvalidOperationException($"Bitbucket DataCenter repository '{repositoryName}' not found.");
                identity = _client.GetIdentity(matched.Id, false);
                repository = matched;
            }
            else
            {
                // Reached for names containing '/' or for a client that is neither Cloud nor Data
                // Center, in which case GetRepository throws NotSupportedException.
                identity = _client.GetIdentity(repositoryName, true);
                repository = await GetRepository(identity, cancellationToken);
            }

            string cloneUrl = BuildCloneUrl(identity);
            if (_credentials is BitbucketDataCenterCredentialsMessage dataCenterCredentials)
            {
                return new RepositoryInfo(repository.Id, repository.FullName, repository.DefaultBranch, cloneUrl, dataCenterCredentials.AccessToken);
            }

            string authenticatedCloneUrl = RepositoryNameHelper.InjectUserInfo(cloneUrl, RepositoryNameHelper.BuildAuthToken(_credentials));
            return new RepositoryInfo(repository.Id, repository.FullName, repository.DefaultBranch, authenticatedCloneUrl, null);
        }

        public async Task CreatePullRequest(string repositoryId, string sourceBranch, string targetBranch, string title, CancellationToken cancellationToken = default)
        {
            var identity = _client.GetIdentity(repositoryId, false);

            // For Data Center, owner is joined to "repos/" with a slash added only when missing,
            // so an owner "X/Y" and "X/Y/" both give
            // "rest/api/latest/X/Y/repos/{slug}/pull-requests".
            var owner = identity.GetRepositoryOwnerFilter();
            var repoSlug = identity.GetRepositorySlug();

            (string url, object payload) = _client.ClientType switch
            {
                BitbucketClientType.Cloud =>
                    (
                        $"2.0/repositories/{owner}/{repoSlug}/pullrequests",
                        (object)new
                        {
                            // Cloud expects branch names nested as source.branch.name and
                            // destination.branch.name.
                            title,
                            source = new { branch = new { name = sourceBranch } },
                            destination = new { branch = new { name = targetBranch } }
                        }
                    ),
                BitbucketClientType.DataCenter =>
                    (
                        $"rest/api/latest/{owner}{(owner.EndsWith('/') ? "" : "/")}repos/{repoSlug}/pull-requests",
                        (object)new
                        {
                            // Data Center takes full ref ids, so branch "main" is sent as
                            // "refs/heads/main".
                            title = title,
                            fromRef = new { id = $"refs/heads/{sourceBranch}" },
                            toRef = new { id = $"refs/heads/{targetBranch}" }
                        }
                    ),
                _ => throw new NotSupportedException($"Unsupported Bitbucket client type: {_client.ClientType}")
            };

            using var content = new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json");
            // The relative url is resolved against the BaseAddress set in BuildHttpClient, and the
            // Basic or Bearer header goes with it.
            using var response = await _httpClient.PostAsync(url, content, cancellationToken);
            // A failed response has its body read into the exception message, so the server's
            // error text reaches the caller along with the status code.
            if (!response.IsSuccessStatusCode)
            {
                var error = await response.Content.ReadAsStringAsync(cancellationToken);
                throw new BitbucketClientException($"Failed to create pull request: {response.StatusCode}. {error}");
            }
        }

        private string BuildCloneUrl(IBitbucketIdentity identity)
        {
            // For Data Center only the last '/'-separated segment of the owner filter is kept, so
            // "X/KEY" becomes ".../scm/KEY/{slug}.git". BaseAddress already ends in '/', so "scm/"
            // joins it directly.
            return _client.ClientType switch
            {
                BitbucketClientType.Cloud => $"{Constants.BitbucketConstants.BitbucketCloudUrl}{identity.GetRepositoryOwnerFilter()}/{identity.GetRepositorySlug()}.git",
                BitbucketClientType.DataCenter => $"{_httpClient.BaseAddress}scm/{identity.GetRepositoryOwnerFilter().Split('/').Last()}/{identity.GetRepositorySlug()}.git",
                _ => throw new NotSupportedException($"Unsupported Bitbucket client type: {_client.ClientType}")
            };

        }

        private async Task<BitbucketClientRepository> GetRepository(IBitbucketIdentity identity, CancellationToken cancellationToken)
        {
            // Cloud looks up by repository id and turns a null result into
            // BitbucketClientException. Data Center looks up by owner filter and slug and returns
            // its result unchecked.
            return _client switch
            {
                IBitbucketCloudClient cloudClient => await cloudClient.GetRepository(identity.GetRepositoryId(), cancellationToken)
                    ?? throw new BitbucketClientException($"Repository not found: {identity.GetRepositoryId()}"),
                IBitbucketDataCenterClient dataCenterClient => await dataCenterClient.GetRepository(identity.GetRepositoryOwnerFilter(), identity.GetRepositorySlug(), cancellationToken),
                _ => throw new NotSupportedException($"Unsupported Bitbucket client type: {_client.GetType().Name}")
            };
        }

        private static HttpClient BuildHttpClient(BitbucketCredentialsMessage credentials, IHttpClientProvider httpClientProvider)
        {
            // The client from the provider is changed in place: base address, Authorization and an
            // extra Accept entry.
            var httpClient = httpClientProvider.GetHttpClient();
            switch (credentials)
            {
                case BitbucketCloudCredentialsMessage cloudCredentials:
                    httpClient.BaseAddress = new Uri(Constants.BitbucketConstants.BitbucketCloudApiUrl);
                    // Basic auth is the base64 of "email:apiToken" in ASCII bytes.
                    string base64 = Convert.ToBase64String(Encoding.ASCII.GetBytes(cloudCredentials.Email + ":" + cloudCredentials.ApiToken));
                    httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", base64);
                    break;
                case BitbucketDataCenterCredentialsMessage dataCenterCredentials:
                    // A trailing '/' is forced because Uri resolution replaces the last path
                    // segment of a base without one, which would drop a context path such as
                    // "/bitbucket".
                    httpClient.BaseAddress = new Uri(dataCenterCredentials.Domain.EndsWith('/') ? dataCenterCredentials.Domain : dataCenterCredentials.Domain + '/');
                    httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", dataCenterCredentials.AccessToken);
                    break;
                default:
                    // Only the two known credentials subtypes are accepted. Any other type fails
                    // here, during construction.
                    throw new NotSupportedException($"Unsupported credentials type: {credentials.GetType().Name}");
            }

            // Accept is added, not replaced, so a client that already lists application/json would
            // end up with it twice.
            httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            return httpClient;
        }
    }
}
