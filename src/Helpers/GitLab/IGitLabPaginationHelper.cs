using Mddso.Common.Models.Pagination;
using Jalridex.Mddso.SourceCode.Models.GitLab;

namespace Jalridex.Mddso.SourceCode.Helpers.GitLab;

public interface IGitLabPaginationHelper
{
    /// <summary>
    /// Retrieves all projects from the GitLab API that the authenticated user has access to by iterating through all available pages.
    /// </summary>
    /// <exception cref="SourceCodeHttpException">Thrown when the HTTP request to GitLab API fails.</exception>
    Task<List<GitLabProject>> GetAllProjects(string baseUrl, string accessToken, CancellationToken cancellationToken);

    /// <summary>
    /// Creates a pagination URL for GitLab projects with specific parameters.
    /// </summary>
    string CreatePaginationUrl(string baseUrl, int? pageSize, string? cursor);

    /// <summary>
    /// Retrieves a paginated list of GitLab projects from the specified GitLab API request URI.
    /// </summary>
    Task<List<GitLabProject>> GetGitLabProjects(string requestUri, string accessToken, CancellationToken cancellationToken);

    /// <summary>
    /// Executes a GET request to the specified GitLab API request URI with the provided access token.
    /// </summary>
    Task<HttpResponseMessage> ExecuteGetRequest(string requestUri, string accessToken, CancellationToken cancellationToken);

    /// <summary>
    /// Retrieves a page of GitLab branches with pagination and search support.
    /// </summary>
    /// <param name="domain">GitLab instance domain</param>
    /// <param name="repositoryId">Repository ID</param>
    /// <param name="accessToken">GitLab access token</param>
    /// <param name="search">Optional search string to filter branches</param>
    /// <param name="pagination">Optional pagination parameters</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Page of GitLab branches</returns>
    Task<GitLabBranchPage> GetBranchesPage(string domain, string repositoryId, string accessToken, string? search, global::Mddso.Common.Models.Pagination.Pagination? pagination, CancellationToken cancellationToken);
}
