/*
 * Resolves GitHub repositories and opens pull requests for one set of credentials, using an
 * Octokit client for id lookups and pull request creation and a raw HttpClient with a bearer token
 * for name lookups. A name containing a slash is fetched directly as owner/name. A bare name is
 * searched page by page, first among the caller's own repositories and then in each visible
 * organization. Returned RepositoryInfo values carry a clone address with an auth token injected.
 * BuildHttpClient rejects credentials other than the personal-token kind, so such credentials make
 * construction fail.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Mddso.Common;
using Jalridex.Mddso.SourceCode.Factories.GitHub;
using Jalridex.Mddso.SourceCode.Helpers;
using Octokit;
using Jalridex.Mddso.SourceCode.Models.GitHub;

namespace Jalridex.Mddso.SourceCode.Integrations;

internal sealed class GitHubIntegrationClient : IIntegrationClient
{
    /// <summary>
    /// Holds only the repository fields needed for RepositoryInfo; because Name, DefaultBranch and
    /// CloneUrl are required, System.Text.Json fails deserialization when the payload lacks them.
    /// </summary>
    private sealed class GitHubRepositoryResponse
    {
        [System.Text.Json.Serialization.JsonPropertyName("id")]
        public long Id { get; init; }

        [System.Text.Json.Serialization.JsonPropertyName("name")]
        public required string Name { get; init; }

        [System.Text.Json.Serialization.JsonPropertyName("default_branch")]
        public required string DefaultBranch { get; init; }

        [System.Text.Json.Serialization.JsonPropertyName("clone_url")]
        public required string CloneUrl { get; init; }
    }

    /// <summary>
    /// Only the login is read; it becomes the path segment in orgs/{login}/repos.
    /// </summary>
    private sealed class GitHubOrganizationResponse
    {
        [System.Text.Json.Serialization.JsonPropertyName("login")]
        public required string Login { get; init; }
    }

    private readonly IGitHubClient _gitHubClient;
    private readonly HttpClient _httpClient;
    /// <summary>
    /// Kept so each lookup can rebuild the token that is injected into the clone address.
    /// </summary>
    private GitHubCredentialsMessage _credentials;
    /// <summary>
    /// Also ends pagination: a page with fewer than this many items is taken as the last one.
    /// </summary>
    private const int PageSize = 100;
    private const string GitHubApiBase = "https://api.github.com/";
    private const string GitHubEnterpriseApiSuffix = "/api/v3/";
    private const string GitHubDomain = "https://github.com";
    private const string GitHubAcceptHeader = "application/vnd.github+json";

    public GitHubIntegrationClient(IGitHubClientFactory factory, GitHubCredentialsMessage credentials, IHttpClientProvider httpClientProvider)
    {
        _credentials = credentials;
        _gitHubClient = factory.CreateGitHubClient(_credentials, CancellationToken.None);
        _httpClient = BuildHttpClient(_credentials, httpClientProvider);
    }

    /// <summary>
    /// The id must parse as a decimal long; otherwise long.Parse throws before any request is made.
    /// </summary>
    public async Task<RepositoryInfo> GetRepositoryById(string repositoryId, CancellationToken cancellationToken = default)
    {
        var repository = await _gitHubClient.Repository.Get(long.Parse(repositoryId));
        // As by name, the clone address carries the access token, so a private repository clones.
        return new RepositoryInfo(repository.Id.ToString(), repository.Name, repository.DefaultBranch,
            RepositoryNameHelper.InjectUserInfo(repository.CloneUrl, RepositoryNameHelper.BuildAuthToken(_credentials)));
    }

    public async Task<RepositoryInfo> GetRepositoryByName(string repositoryName, CancellationToken cancellationToken = default)
    {
        // "some-org/tools" takes the direct path repos/some-org/tools, while "tools" falls back to
        // the paged search.
        var repository = repositoryName.Contains('/')
            ? await FindRepositoryByFullName(repositoryName, cancellationToken)
            : await FindRepositoryBySearch(repositoryName, cancellationToken);

        // Both lookup paths signal "not found" with null, which becomes this exception naming the
        // requested repository.
        if (repository == null)
        {
            throw new InvalidOperationException($"GitHub repository not found: {repositoryName}");
        }

        var urlWithToken = RepositoryNameHelper.InjectUserInfo(repository.CloneUrl, RepositoryNameHelper.BuildAuthToken(_credentials));

        return new RepositoryInfo(repository.Id.ToString(), repository.Name, repository.DefaultBranch, urlWithToken);
    }

    /// <summary>
    /// Fetches the repository first because Octokit creates pull requests by owner login and name,
    /// not by id; sourceBranch is the head and targetBranch the base.
    /// </summary>
    public async Task CreatePullRequest(string repositoryId, string sourceBranch, string targetBranch, string title, CancellationToken cancellationToken = default)
    {
        var repository = await _gitHubClient.Repository.Get(long.Parse(repositoryId));

        await _gitHubClient.PullRequest.Create(
            repository.Owner.Login,
            repository.Name,
            new NewPullRequest(title, sourceBranch, targetBranch));
    }

    private static HttpClient BuildHttpClient(GitHubCredentialsMessage credentials, IHttpClientProvider httpClientProvider)
    {
        var httpClient = httpClientProvider.GetHttpClient();
        var normalizedDomain = credentials.Domain.TrimEnd('/');
        var apiBase = normalizedDomain.Equals(GitHubDomain, StringComparison.OrdinalIgnoreCase)
            ? GitHubApiBase
            : $"{normalizedDomain}{GitHubEnterpriseApiSuffix}";
        // The trailing slash in both bases matters: relative paths like "repos/x" resolve under it
        // instead of replacing the last segment.
        httpClient.BaseAddress = new Uri(apiBase);
        // Only personal-token credentials supply a token here; every other credentials type
        // throws.
        var token = credentials switch
        {
            GitHubPersonalTokenCredentialsMessage patCredentials => patCredentials.AccessToken,
            _ => throw new NotSupportedException($"Unsupported GitHub credentials type: {credentials.GetType().Name}")
        };
        httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
        httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue(GitHubAcceptHeader));
        httpClient.DefaultRequestHeaders.UserAgent.Add(new ProductInfoHeaderValue(new System.Net.Http.Headers.ProductHeaderValue("MDSecureSupplyChain", "1.0")));

        return httpClient;
    }

    private async Task<GitHubRepositoryResponse?> FindRepositoryByFullName(string fullName, CancellationToken cancellationToken)
    {
        using var response = await _httpClient.GetAsync($"repos/{fullName}", HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        // A 404 is mapped to null so the caller reports a not-found name. Other error codes throw
        // from EnsureSuccessStatusCode.
        if (response.StatusCode == HttpStatusCode.NotFound)
        {
            return null;
        }

        response.EnsureSuccessStatusCode();

        await using var responseStream = await response.Content.ReadAsStreamAsync(cancellationToken);
        return await JsonSerializer.DeserializeAsync<GitHubRepositoryResponse>(responseStream, cancellationToken: cancellationToken);
    }

    private async Task<GitHubRepositoryResponse?> FindRepositoryBySearch(string repositoryName, CancellationToken cancellationToken)
    {
        // The search order sets precedence: a match among the user's own repositories wins over
        // one in any organization, and organizations are tried in the order the API lists them.
        var repository = await FindRepositoryInPagedRepositoriesAsync(repositoryName, "user/repos?type=all", cancellationToken);
        if (repository != null)
        {
            return repository;
        }

        var organizations = await GetVisibleOrganizationsAsync(cancellationToken);
        foreach (var organization in organizations)
        {
            // Stops at the first organization holding a matching name, so later organizations are
            // never queried.
            repository = await FindRepositoryInPagedRepositoriesAsync(repositoryName, $"orgs/{organization.Login}/repos?type=all", cancellationToken);
            if (repository != null)
            {
                return repository;
            }
        }

        return null;
    }

    private async Task<GitHubRepositoryResponse?> FindRepositoryInPagedRepositoriesAsync(string repositoryName, string relativePath, CancellationToken cancellationToken)
    {
        var page = 1;

        // If the token is already cancelled when the condition is checked, the method returns null
        // without a request, which callers read as not found.
        while (!cancellationToken.IsCancellationRequested)
        {
            // relativePath already carries a query string, so the paging parameters are appended
            // with '&'.
            using var response = await _httpClient.GetAsync($"{relativePath}&per_page={PageSize}&page={page}", HttpCompletionOption.ResponseHeadersRead, cancellationToken);
            response.EnsureSuccessStatusCode();

            await using var responseStream = await response.Content.ReadAsStreamAsync(cancellationToken);
            var repositories = await JsonSerializer.DeserializeAsync<List<GitHubRepositoryResponse>>(responseStream, cancellationToken: cancellationToken)
                ?? throw new InvalidOperationException("Failed to deserialize GitHub repositories response.");

            // Matches on the short name only, ignoring case, so the first same-named repository on
            // the page wins.
            var matchingRepository = repositories.FirstOrDefault(repo => repo.Name.Equals(repositoryName, StringComparison.OrdinalIgnoreCase));
            if (matchingRepository != null)
            {
                return matchingRepository;
            }

            // With 250 repositories the pages hold 100, 100 and 50 items, and the third ends the
            // loop. With exactly 100, a second request returns an empty page and ends it.
            if (repositories.Count < PageSize)
            {
                break;
            }

            page++;
        }

        return null;
    }

    private async Task<List<GitHubOrganizationResponse>> GetVisibleOrganizationsAsync(CancellationToken cancellationToken)
    {
        var page = 1;
        var organizations = new List<GitHubOrganizationResponse>();

        // Collects every organization before any is searched, so the organization list is fully
        // fetched even when the first one holds the match.
        while (!cancellationToken.IsCancellationRequested)
        {
            using var response = await _httpClient.GetAsync($"user/orgs?per_page={PageSize}&page={page}", HttpCompletionOption.ResponseHeadersRead, cancellationToken);
            response.EnsureSuccessStatusCode();

            await using var responseStream = await response.Content.ReadAsStreamAsync(cancellationToken);
            var currentPage = await JsonSerializer.DeserializeAsync<List<GitHubOrganizationResponse>>(responseStream, cancellationToken: cancellationToken)
                ?? throw new InvalidOperationException("Failed to deserialize GitHub organizations response.");

            organizations.AddRange(currentPage);

            // Uses the same short-page rule as the repository search to detect the final page.
            if (currentPage.Count < PageSize)
            {
                break;
            }

            page++;
        }

        return organizations;
    }
}
