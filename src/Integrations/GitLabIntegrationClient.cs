/*
 * Looks up GitLab projects and opens merge requests through two channels built from the same
 * credentials in the constructor. The NGitLab client, made by the injected factory, fetches a
 * project by numeric ID and creates merge requests. A raw HttpClient carrying a Bearer token pages
 * through the project search endpoint. Name lookup picks one of two search strategies depending on
 * whether the configured domain is GitLab.com, then maps the match to a RepositoryInfo whose clone
 * address embeds an auth token.
 */
using NGitLab;
using Jalridex.Mddso.SourceCode.Factories.GitLab;
using Jalridex.Mddso.SourceCode.Helpers;
using Jalridex.Mddso.SourceCode.Models.GitLab;
using System.Net.Http.Json;
using System.Text.Json.Serialization;

namespace Jalridex.Mddso.SourceCode.Integrations;

internal sealed class GitLabIntegrationClient : IIntegrationClient
{
    private const string GitLabCloudDomain = "gitlab.com";
    private const string ApiProjectsPath   = "api/v4/projects";
    /// <summary>
    /// Sent as per_page; a page returning fewer items than this ends both paging loops.
    /// </summary>
    private const int    SearchPageSize    = 100;

    /// <summary>
    /// _client serves ID lookups and merge requests, while _httpClient only serves the project
    /// search requests.
    /// </summary>
    private readonly IGitLabClient       _client;
    private readonly HttpClient          _httpClient;
    private readonly GitLabCredentialsMessage  _credentials;

    public GitLabIntegrationClient(
        IGitLabClientFactory      factory,
        GitLabCredentialsMessage credentials,
        global::Mddso.Common.IHttpClientProvider httpClientProvider)
    {
        _credentials = credentials;
        _client = factory.CreateGitLabClient(_credentials);
        // BuildHttpClient throws NotSupportedException for anything but personal token
        // credentials, so construction itself fails for other credential types.
        _httpClient = BuildHttpClient(_credentials, httpClientProvider);
    }

    private bool IsGitLabCloud => _credentials.Domain.TrimEnd('/')
        .EndsWith(GitLabCloudDomain, StringComparison.OrdinalIgnoreCase);

    public async Task<RepositoryInfo> GetRepositoryById(
        string repositoryId, CancellationToken cancellationToken = default)
    {
        // repositoryId must be the numeric project ID; int.Parse throws FormatException on
        // anything else, such as "group/project".
        var project = await _client.Projects.GetByIdAsync(int.Parse(repositoryId), new NGitLab.Models.SingleProjectQuery(), cancellationToken);
        return new RepositoryInfo(
            Id:            project.Id.ToString(),
            Name:          project.PathWithNamespace,
            DefaultBranch: project.DefaultBranch,
            HttpUrl:       RepositoryNameHelper.InjectUserInfo(
                project.HttpUrl, RepositoryNameHelper.BuildAuthToken(_credentials)));
    }

    public async Task<RepositoryInfo> GetRepositoryByName(
        string repositoryName, CancellationToken cancellationToken = default)
    {
        // repositoryName may be a full path (e.g. "group/project") or a
        // short name (e.g. "project"). Extract the short name for the search,
        // then locate the project — using the namespace match on GitLab cloud, and the
        // global /api/v4/projects?search= on self-hosted.
        var searchTerm = repositoryName.Split('/').Last();

        // A null from either strategy, including when cancellation is seen before a page is
        // requested, surfaces as this not-found exception.
        var project = await FindProjectBySearch(searchTerm, repositoryName, cancellationToken)
                ?? throw new InvalidOperationException(
                       $"GitLab project not found: {repositoryName}");

        // The clone address carries the access token as user info, as GetRepositoryById's does.
        var cloneUrl = RepositoryNameHelper.InjectUserInfo(
            project.HttpUrlToRepo, RepositoryNameHelper.BuildAuthToken(_credentials));

        return new RepositoryInfo(
            Id:            project.Id.ToString(),
            Name:          project.PathWithNamespace,
            DefaultBranch: project.DefaultBranch,
            HttpUrl:       cloneUrl);
    }

    public Task CreatePullRequest(
        string repositoryId,
        string sourceBranch,
        string targetBranch,
        string title,
        CancellationToken cancellationToken = default)
    {
        // Same numeric-ID requirement as GetRepositoryById.
        var mrClient = _client.GetMergeRequest(int.Parse(repositoryId));
        // The merge request call is synchronous, so Task.Run moves it off the caller's thread; the
        // token only prevents the work if cancelled before the task starts, not mid-request.
        return Task.Run(() =>
            mrClient.Create(new NGitLab.Models.MergeRequestCreate
            {
                Title        = title,
                SourceBranch = sourceBranch,
                TargetBranch = targetBranch,
            }),
            cancellationToken);
    }

    /// <summary>
    /// Minimal projection of the project objects returned by the search endpoint; each required
    /// member must appear in every item or deserialization throws.
    /// </summary>
    private sealed class GitLabProjectResponse
    {
        [JsonPropertyName("id")]                public int    Id                { get; init; }
        [JsonPropertyName("name")]              public required string Name              { get; init; }
        [JsonPropertyName("path_with_namespace")] public required string PathWithNamespace { get; init; }
        [JsonPropertyName("default_branch")]    public required string DefaultBranch    { get; init; }
        [JsonPropertyName("http_url_to_repo")]  public required string HttpUrlToRepo   { get; init; }
    }

    // HttpClient pre-configured with the GitLab domain as base address and Bearer PAT header.
    // Used for the /api/v4/projects search endpoints not exposed by the NGitLab SDK.
    private static HttpClient BuildHttpClient(
        GitLabCredentialsMessage credentials,
        global::Mddso.Common.IHttpClientProvider httpClientProvider)
    {
        var client = httpClientProvider.GetHttpClient();
        client.BaseAddress = new Uri(
            credentials.Domain.EndsWith('/') ? credentials.Domain : credentials.Domain + "/");

        // Only personal access tokens are accepted; any other credentials subtype throws before
        // the header is set.
        var accessToken = credentials switch
        {
            GitLabPersonalTokenCredentialsMessage p => p.AccessToken,
            _ => throw new NotSupportedException(
                     $"Unsupported GitLab credentials type: {credentials.GetType().Name}")
        };

        client.DefaultRequestHeaders.Authorization =
            new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", accessToken);

        return client;
    }

    /// <summary>
    /// On the cloud path the searchTerm argument is not passed on; FindProjectByNamespace derives
    /// its own from repositoryName.
    /// </summary>
    private Task<GitLabProjectResponse?> FindProjectBySearch(
        string searchTerm, string repositoryName, CancellationToken cancellationToken)
        => IsGitLabCloud
            ? FindProjectByNamespace(repositoryName, cancellationToken)
            : FindProjectByGlobalSearch(searchTerm, repositoryName, cancellationToken);

    // GitLab.com: owned=true&search=<shortName>&order_by=similarity.
    // The shortName search is precise; match the namespace portion against the input.
    // Pages through results because owned=true may return many matches.
    private async Task<GitLabProjectResponse?> FindProjectByNamespace(
        string repositoryName, CancellationToken cancellationToken)
    {
        var searchTerm = repositoryName.Split('/').Last();

        // The loop ends on a match, on a short page, or when cancellation is seen before the next
        // request; the last case falls through to the final null.
        for (var page = 1; !cancellationToken.IsCancellationRequested; page++)
        {
            // ResponseHeadersRead lets the body be deserialized from the stream rather than
            // buffered first; the using disposes the response once this page is processed.
            using var response = await _httpClient.GetAsync(
                $"{ApiProjectsPath}?owned=true&search={Uri.EscapeDataString(searchTerm)}&order_by=similarity&per_page={SearchPageSize}&page={page}",
                HttpCompletionOption.ResponseHeadersRead,
                cancellationToken);

            // A non-success status, such as 401 for a rejected token, throws HttpRequestException
            // instead of being read as an empty result.
            response.EnsureSuccessStatusCode();

            await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
            // A JSON null body becomes null and is turned into an exception, while an empty array
            // proceeds and ends the loop as a short page.
            var projects = await System.Text.Json.JsonSerializer.DeserializeAsync<List<GitLabProjectResponse>>(
                stream, cancellationToken: cancellationToken)
                ?? throw new InvalidOperationException(
                    $"Failed to deserialize GitLab projects response for: {repositoryName}");

            // A suffix match on whole path segments, not equality: a short name like "project"
            // matches "group/project", and "group/project" also matches "parent/group/project",
            // but not "othergroup/project". The first hit in similarity order wins.
            var match = projects.FirstOrDefault(p =>
                            ("/" + p.PathWithNamespace).EndsWith("/" + repositoryName, StringComparison.OrdinalIgnoreCase));

            if (match is not null)
                return match;

            // With per_page 100, a page of 100 items leads to requesting page + 1, while a page of
            // 37 means the listing is exhausted.
            if (projects.Count < SearchPageSize)
                return null;
        }

        return null;
    }

    // Self-hosted: /api/v4/projects?search= with search_namespaces=true.
    // Pages through results so the exact match isn't missed on common search terms.
    private async Task<GitLabProjectResponse?> FindProjectByGlobalSearch(
        string searchTerm, string repositoryName, CancellationToken cancellationToken)
    {
        for (var page = 1; !cancellationToken.IsCancellationRequested; page++)
        {
            // Without owned=true this searches every project visible to the token, and
            // search_namespaces lets the term also match namespace names.
            using var response = await _httpClient.GetAsync(
                $"{ApiProjectsPath}?search={Uri.EscapeDataString(searchTerm)}&search_namespaces=true&per_page={SearchPageSize}&page={page}",
                HttpCompletionOption.ResponseHeadersRead,
                cancellationToken);

            response.EnsureSuccessStatusCode();

            await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
            var projects = await System.Text.Json.JsonSerializer.DeserializeAsync<List<GitLabProjectResponse>>(
                stream, cancellationToken: cancellationToken)
                ?? throw new InvalidOperationException(
                    $"Failed to deserialize GitLab projects search response for: {repositoryName}");

            // Each page is checked for an exact path_with_namespace match first, then for a
            // project whose name equals the input. A full "group/project" is therefore matched by
            // path and a short "project" by name, ignoring case in both, with the first hit on the
            // page winning.
            var match = projects.FirstOrDefault(p =>
                            p.PathWithNamespace.Equals(repositoryName, StringComparison.OrdinalIgnoreCase))
                     ?? projects.FirstOrDefault(p =>
                            p.Name.Equals(repositoryName, StringComparison.OrdinalIgnoreCase));

            if (match is not null)
                return match;

            // Fewer results than a full page means there are no further pages to check.
            if (projects.Count < SearchPageSize)
                return null;
        }

        // Reached only when cancellation is observed before a page request.
        return null;
    }
}
