/*
 * Fetches GitLab projects and branches over the REST API with bearer-token GET requests and maps
 * the JSON bodies to model lists. GetAllProjects walks project pages by keyset cursor, building
 * each URL with CreatePaginationUrl and fetching it with GetGitLabProjects. GetBranchesPage
 * fetches one numbered page of branches together with its total count. Both paths send through
 * ExecuteGetRequest and return null when GitLab answers with a non-success status.
 */
using System.Net.Http.Headers;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Mddso.Common;
using Mddso.Common.Extensions;
using Mddso.Common.Models.Pagination;
using Jalridex.Mddso.SourceCode.Models.GitLab;
using Pagination = Mddso.Common.Models.Pagination.Pagination;

namespace Jalridex.Mddso.SourceCode.Helpers.GitLab;

public sealed class GitLabPaginationHelper : IGitLabPaginationHelper
{
    private readonly ILogger<GitLabPaginationHelper> _logger;
    private readonly IHttpClientProvider _httpClientProvider;

    public const string DefaultSortOrder = "asc";
    public const string DefaultOrderBy = "id";

    public GitLabPaginationHelper(ILogger<GitLabPaginationHelper> logger,
        IHttpClientProvider httpClientProvider)
    {
        _httpClientProvider = httpClientProvider;
        _logger = logger;
    }

    /// <summary>
    /// Loops until a page holds fewer than 100 projects. If the token is cancelled before a
    /// request, the loop check ends it and returns the projects gathered so far instead of
    /// throwing.
    /// </summary>
    public async Task<List<GitLabProject>?> GetAllProjects(string baseUrl, string accessToken,
        CancellationToken cancellationToken)
    {
        var projects = new List<GitLabProject>();
        string? lastCursor = null;

        while (!cancellationToken.IsCancellationRequested)
        {
            var uri = CreatePaginationUrl(baseUrl, 100, lastCursor);
            var gitlabProjects = await GetGitLabProjects(uri, accessToken, cancellationToken);
            // One failed page discards every page already collected, so the caller gets null
            // rather than a partial list.
            if (gitlabProjects == null)
            {
                return null;
            }

            // A short page is the last one, so all of it is kept.
            if (gitlabProjects.Count < 100)
            {
                projects.AddRange(gitlabProjects);
                break;

            }

            // A full page keeps only its first 99 items, and the cursor is set to the 99th.
            // Because results are sorted by ascending id, the next page starts again with the
            // 100th. For example, ids 1..100 keep 1..99, the cursor becomes "99", and the next
            // page begins at 100.
            projects.AddRange(gitlabProjects.Slice(0, gitlabProjects.Count - 1));
            lastCursor = gitlabProjects[^2].Id.ToString();
        }

        return projects;
    }

    /// <summary>
    /// Every parameter is appended with '&amp;', so baseUrl must already carry a query string. A
    /// null pageSize or cursor leaves that parameter's value empty.
    /// </summary>
    public string CreatePaginationUrl(string baseUrl, int? pageSize, string? cursor)
    {
        return $"{baseUrl}&order_by={DefaultOrderBy}&sort={DefaultSortOrder}&pagination=keyset&per_page={pageSize}&id_after={cursor}";
    }

    public async Task<List<GitLabProject>?> GetGitLabProjects(string requestUri, string accessToken,
        CancellationToken cancellationToken)
    {
        using var response = await ExecuteGetRequest(requestUri, accessToken, cancellationToken);

        if (!response.IsSuccessStatusCode)
        {
            _logger.LogError("Failed to get repositories. StatusCode: {StatusCode}",
                response.StatusCode);
            return null;
        }

        var responseContent = await response.Content.ReadAsStringAsync(cancellationToken);

        // A JSON null body becomes an empty list. An empty list is still returned normally after
        // the warning, and GetAllProjects treats it as a final short page.
        var projects = JsonSerializer.Deserialize<List<GitLabProject>>(responseContent) ?? [];

        if (projects.Count == 0)
        {
            _logger.LogWarning("{ErrorMessage}", "No repositories found in the connected account. Please verify the account has accessible repositories.");
        }

        return projects;
    }

    public Task<HttpResponseMessage> ExecuteGetRequest(string requestUri, string accessToken, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();

        var client = _httpClientProvider.GetHttpClient();
        // The token is set on the returned client's default headers, so it stays on that instance
        // for later requests sent through it.
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);

        return client.GetAsync(requestUri, cancellationToken);
    }

    public async Task<GitLabBranchPage?> GetBranchesPage(string domain, string repositoryId, string accessToken,
        string? search, Pagination pagination, CancellationToken cancellationToken)
    {
        // Uses page-number pagination rather than the keyset cursor used for projects. Only search
        // is escaped; repositoryId is inserted as given, and domain must end with '/'.
        var requestUri = $"{domain}api/v4/projects/{repositoryId}/repository/branches?page={pagination.Page}&per_page={pagination.PageSize}";

        if (!string.IsNullOrWhiteSpace(search))
        {
            requestUri += "&search=" + Uri.EscapeDataString(search);
        }

        using var response = await ExecuteGetRequest(requestUri, accessToken, cancellationToken);

        if (!response.IsSuccessStatusCode)
        {
            _logger.LogError("Failed to enumerate branches. StatusCode: {StatusCode}", response.StatusCode);
            return null;
        }

        var responseContent = await response.Content.ReadAsStringAsync(cancellationToken);
        var branches = JsonSerializer.Deserialize<List<GitLabBranch>>(responseContent) ?? [];

        return new GitLabBranchPage(
            BranchNames: branches.Select(branch => branch.Name).ToList(),
            Total: GetTotalFromHeader(response));
    }

    /// <summary>
    /// A missing x-total header, or a first value that isn't a non-negative integer, yields null,
    /// so Total can be absent even on success.
    /// </summary>
    private static uint? GetTotalFromHeader(HttpResponseMessage response)
    {
        if (response.Headers.TryGetValues("x-total", out var values) &&
            uint.TryParse(values.FirstOrDefault(), out var parsed))
            return parsed;

        return null;
    }
}
