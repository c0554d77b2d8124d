using Microsoft.Extensions.Logging;
using Mddso.Common.Helpers;
using Jalridex.Mddso.SourceCode.Exceptions.AzureDevOps;
using Jalridex.Mddso.SourceCode.Models.AzureDevOps;
using System.Text;
using System.Text.Json;

namespace Jalridex.Mddso.SourceCode.Clients.AzureDevOps;

/// <summary>
/// Client for interacting with Azure DevOps API
/// </summary>
public sealed class AzureDevOpsClient : IAzureDevOpsClient
{
    private readonly HttpClient _httpClient;
    private readonly ILogger<AzureDevOpsClient> _logger;
    private readonly AzureDevOpsUrlBuilder _urlBuilder;

    /// <summary>
    /// Initializes a new instance of the <see cref="AzureDevOpsClient"/> class
    /// </summary>
    /// <param name="httpClient">HTTP client for making requests</param>
    /// <param name="credentials">Azure DevOps credentials</param>
    /// <param name="logger">Logger instance</param>
    public AzureDevOpsClient(HttpClient httpClient, AzureDevOpsCredentialsMessage credentials, ILogger<AzureDevOpsClient> logger)
    {
        _httpClient = httpClient;
        _logger = logger;

        // The builder is scoped to the organization in the credentials. Only the organization is
        // read here; the HttpClient is expected to carry authentication already.
        _urlBuilder = new AzureDevOpsUrlBuilder(credentials.Organization);
    }

    /// <summary>
    /// Gets the list of accessible projects
    /// </summary>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>List of Azure DevOps projects</returns>
    /// <exception cref="AzureDevOpsClientException">Thrown when the request fails</exception>
    public async Task<List<AzureDevOpsProject>> GetProjects(CancellationToken cancellationToken = default)
    {
        try
        {
            var url = _urlBuilder.BuildProjectsUrl();
            var response = await _httpClient.GetAsync(url, cancellationToken);
            // Non-success status codes become HttpRequestException here, which the catch turns
            // into AzureDevOpsClientException. JSON parse errors are a different exception type
            // and are not wrapped.
            response.EnsureSuccessStatusCode();

            var content = await response.Content.ReadAsStringAsync(cancellationToken);
            var result = JsonSerializer.Deserialize<AzureDevOpsListResponse<AzureDevOpsProjectDto>>(content, JsonSerializerHelper.CaseInsensitiveSerializerOptions);

            // A missing or null "value" array yields an empty list rather than an error, so
            // callers cannot tell "no projects" from an empty response body.
            if (result?.Value == null)
            {
                return new List<AzureDevOpsProject>();
            }

            return result.Value.Select(p => new AzureDevOpsProject
            {
                Id = p.Id,
                Name = p.Name,
                Description = p.Description ?? string.Empty,
                Url = p.Url,
                State = p.State
            }).ToList();
        }
        catch (HttpRequestException ex)
        {
            _logger.LogError(ex, "Failed to get Azure DevOps projects");
            throw new AzureDevOpsClientException("Failed to get projects from Azure DevOps", ex);
        }
    }

    /// <summary>
    /// Gets the list of repositories
    /// </summary>
    /// <param name="projectName">Optional Azure DevOps Project name</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>List of Azure DevOps repositories</returns>
    /// <exception cref="AzureDevOpsClientException">Thrown when the request fails</exception>
    public async Task<List<AzureDevOpsRepositoryDto>> GetRepositories(string projectName, CancellationToken cancellationToken = default)
    {
        try
        {
            // With no project name, the URL is the same one GetAllRepositories uses, so that call
            // returns repositories across the whole organization.
            var url = string.IsNullOrEmpty(projectName) ? _urlBuilder.BuildRepositoriesUrl() : _urlBuilder.WithProjectName(projectName).BuildRepositoriesUrl();
            var response = await _httpClient.GetAsync(url, cancellationToken);
            response.EnsureSuccessStatusCode();

            var content = await response.Content.ReadAsStringAsync(cancellationToken);
            var result = JsonSerializer.Deserialize<AzureDevOpsListResponse<AzureDevOpsRepositoryDto>>(content, JsonSerializerHelper.CaseInsensitiveSerializerOptions);

            // Same empty-list rule as GetProjects: a null or missing "value" array returns an
            // empty list.
            if (result?.Value == null)
            {
                return new List<AzureDevOpsRepositoryDto>();
            }

            return result.Value;
        }
        catch (HttpRequestException ex)
        {
            _logger.LogError(ex, "Failed to get repositories for project {ProjectName}", projectName);
            throw new AzureDevOpsClientException("Failed to get repositories for project '" + projectName + "'", ex);
        }
    }

    /// <summary>
    /// Gets the list of all repositories
    /// </summary>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>List of Azure DevOps repositories</returns>
    /// <exception cref="AzureDevOpsClientException">Thrown when the request fails</exception>
    public async Task<List<AzureDevOpsRepositoryDto>> GetAllRepositories(CancellationToken cancellationToken = default)
    {
        try
        {
            var url = _urlBuilder.BuildRepositoriesUrl();
            var response = await _httpClient.GetAsync(url, cancellationToken);
            response.EnsureSuccessStatusCode();

            var content = await response.Content.ReadAsStringAsync(cancellationToken);
            var result = JsonSerializer.Deserialize<AzureDevOpsListResponse<AzureDevOpsRepositoryDto>>(content, JsonSerializerHelper.CaseInsensitiveSerializerOptions);

            if (result?.Value == null)
            {
                return new List<AzureDevOpsRepositoryDto>();
            }

            return result.Value;
        }
        catch (HttpRequestException ex)
        {
            _logger.LogError(ex, "Failed to get all repositories");
            throw new AzureDevOpsClientException("Failed to get all repositories from Azure DevOps", ex);
        }
    }

    /// <summary>
    /// Gets a specific repository
    /// </summary>
    /// <param name="repositoryId">Repository ID</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Azure DevOps repository</returns>
    /// <exception cref="AzureDevOpsClientException">Thrown when the request fails</exception>
    public async Task<AzureDevOpsRepositoryDto> GetRepository(string repositoryId, CancellationToken cancellationToken = default)
    {
        try
        {
            var url = _urlBuilder.WithRepository(repositoryId).BuildRepositoryUrl();
            var response = await _httpClient.GetAsync(url, cancellationToken);
            response.EnsureSuccessStatusCode();

            var content = await response.Content.ReadAsStringAsync(cancellationToken);
            var result = JsonSerializer.Deserialize<AzureDevOpsRepositoryDto>(content, JsonSerializerHelper.CaseInsensitiveSerializerOptions);

            // A body of JSON "null" yields a null result and is reported as not found. An HTTP
            // failure, such as a 404, is raised by EnsureSuccessStatusCode instead and ends in the
            // catch below.
            return result ?? throw new AzureDevOpsClientException("Repository '" + repositoryId + "' not found");
        }
        catch (HttpRequestException ex)
        {
            _logger.LogError(ex, "Failed to get repository {RepositoryId}", repositoryId);
            throw new AzureDevOpsClientException("Failed to get repository '" + repositoryId + "'", ex);
        }
    }

    /// <summary>
    /// Gets the projects for the given repositories
    /// </summary>
    /// <param name="repositories">List of Azure DevOps repositories</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Azure DevOps projects keyed by project ID</returns>
    /// <exception cref="AzureDevOpsClientException">Thrown when the request fails</exception>
    public async Task<Dictionary<string, AzureDevOpsProject>> GetProjectsForRepositories(List<AzureDevOpsRepository> repositories, CancellationToken cancellationToken = default)
    {
        try
        {
            // Repositories that share a project give one ID after Distinct, so the lookup below
            // checks each project once.
            var projectIds = repositories.Select(r => r.ProjectId).Distinct().ToList();

            // All projects are fetched in one call and filtered locally, not requested one by one.
            // A project ID that is not in the returned list has no entry in the result.
            var projects = await GetProjects(cancellationToken);
            // ToDictionary throws if two projects share an ID; project IDs are expected to be
            // unique.
            return projects.Where(p => projectIds.Contains(p.Id)).ToDictionary(p => p.Id, p => p);
        }
        catch (HttpRequestException ex)
        {
            _logger.LogError(ex, "Failed to get projects for repositories");
            throw new AzureDevOpsClientException("Failed to get projects for repositories", ex);
        }
    }

    /// <summary>
    /// Gets the branches for a repository
    /// </summary>
    /// <param name="repositoryId">Repository ID</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>List of branches</returns>
    /// <exception cref="AzureDevOpsClientException">Thrown when the request fails</exception>
    public async Task<List<AzureDevOpsBranch>> GetBranches(string repositoryId, CancellationToken cancellationToken = default)
    {
        try
        {
            var url = _urlBuilder.WithRepository(repositoryId).BuildBranchesUrl();
            var response = await _httpClient.GetAsync(url, cancellationToken);
            response.EnsureSuccessStatusCode();

            var content = await response.Content.ReadAsStringAsync(cancellationToken);
            var result = JsonSerializer.Deserialize<AzureDevOpsListResponse<AzureDevOpsBranchDto>>(content, JsonSerializerHelper.CaseInsensitiveSerializerOptions);

            // A null or missing "value" array returns an empty list, which makes DeleteFile report
            // that the branch was not found.
            if (result?.Value == null)
            {
                return new List<AzureDevOpsBranch>();
            }

            return result.Value.Select(b => new AzureDevOpsBranch
            {
                Name = b.Name.Replace("refs/heads/", string.Empty),
                ObjectId = b.ObjectId,
                IsProtected = null
            }).ToList();
        }
        catch (HttpRequestException ex)
        {
            _logger.LogError(ex, "Failed to get branches for repository {RepositoryId}", repositoryId);
            throw new AzureDevOpsClientException("Failed to get branches for repository '" + repositoryId + "'", ex);
        }
    }

    /// <summary>
    /// Gets the items (files/folders) at a specified path
    /// </summary>
    /// <param name="projectId">Project ID</param>
    /// <param name="repositoryId">Repository ID</param>
    /// <param name="path">Path to get items from (empty string for root)</param>
    /// <param name="branch">Branch name</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>List of items at the path</returns>
    /// <exception cref="AzureDevOpsClientException">Thrown when the request fails</exception>
    public async Task<List<AzureDevOpsItem>> GetItems(
        string projectId,
        string repositoryId,
        string path,
        string branch,
        CancellationToken cancellationToken = default
    )
    {
        try
        {
            // Null, empty or whitespace-only paths all mean the repository root "/". The same
            // value is used both for the request and for the self-entry filter below, so the two
            // must stay in step.
            var scopePath = string.IsNullOrWhiteSpace(path) ? "/" : path;

            var url = _urlBuilder.WithProjectId(projectId)
                .WithRepository(repositoryId)
                .WithBranch(branch)
                .BuildItemsListUrl(scopePath);

            var response = await _httpClient.GetAsync(url, cancellationToken);
            response.EnsureSuccessStatusCode();

            var content = await response.Content.ReadAsStringAsync(cancellationToken);
            var result = JsonSerializer.Deserialize<AzureDevOpsListResponse<AzureDevOpsItemDto>>(content, JsonSerializerHelper.CaseInsensitiveSerializerOptions);

            if (result?.Value == null)
            {
                return new List<AzureDevOpsItem>();
            }

            return result.Value
                .Where(i => i.Path != scopePath)
                .Select(i => new AzureDevOpsItem
                {
                    ObjectId = i.ObjectId,
                    Path = i.Path,
                    IsFolder = i.IsFolder,
                    Size = i.Size,
                    Url = i.Url
                }).ToList();
        }
        catch (HttpRequestException ex)
        {
            _logger.LogError(ex, "Failed to get items for path {Path} in repository {RepositoryId}", path, repositoryId);
            throw new AzureDevOpsClientException($"Failed to get items for path '{path}' in repository '{repositoryId}'", ex);
        }
    }

    /// <summary>
    /// Gets a specific item (file or folder) at a specified path
    /// </summary>
    /// <param name="projectId">Project ID</param>
    /// <param name="repositoryId">Repository ID</param>
    /// <param name="path">Path of the item</param>
    /// <param name="branch">The branch to get the item from</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>The item at the path</returns>
    /// <exception cref="AzureDevOpsClientException">Thrown when the request fails</exception>
    public async Task<AzureDevOpsItem> GetItem(
        string projectId,
        string repositoryId,
        string path,
        string branch,
        CancellationToken cancellationToken = default
    )
    {
        try
        {
            var url = _urlBuilder.WithProjectId(projectId)
                .WithRepository(repositoryId)
                .WithPath(path)
                .WithBranch(branch)
                .BuildItemsUrl(false);

            var response = await _httpClient.GetAsync(url, cancellationToken);
            response.EnsureSuccessStatusCode();

            var content = await response.Content.ReadAsStringAsync(cancellationToken);
            var result = JsonSerializer.Deserialize<AzureDevOpsItemDto>(content, JsonSerializerHelper.CaseInsensitiveSerializerOptions);

            // A successful response whose body is JSON "null" is treated as a missing item. This
            // exception is not an HttpRequestException, so it passes through the catch below
            // without being logged.
            if (result == null)
            {
                throw new AzureDevOpsClientException($"Item at path '{path}' in repository '{repositoryId}' not found");
            }

            return new AzureDevOpsItem
            {
                ObjectId = result.ObjectId,
                Path = result.Path,
                IsFolder = result.IsFolder,
                Size = result.Size,
                Url = result.Url
            };
        }
        catch (HttpRequestException ex)
        {
            _logger.LogError(ex, "Failed to get item at path {Path} in repository {RepositoryId}", path, repositoryId);
            throw new AzureDevOpsClientException($"Failed to get item at path '{path}' in repository '{repositoryId}'", ex);
        }
    }

    /// <summary>
    /// Gets the content of a file at a specified path
    /// </summary>
    /// <param name="projectId">Project ID</param>
    /// <param name="repositoryId">Repository ID</param>
    /// <param name="path">Path of the item</param>
    /// <param name="branch">The branch to get the content from</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>The content of the file</returns>
    /// <exception cref="AzureDevOpsClientException">Thrown when the request fails</exception>
    public async Task<string> GetItemContent(
        string projectId,
        string repositoryId,
        string path,
        string branch,
        CancellationToken cancellationToken = default
    )
    {
        try
        {
            var url = _urlBuilder.WithProjectId(projectId)
                .WithRepository(repositoryId)
                .WithPath(path)
                .WithBranch(branch)
                .BuildItemsUrl(true);

            var response = await _httpClient.GetAsync(url, cancellationToken);
            response.EnsureSuccessStatusCode();

            return await response.Content.ReadAsStringAsync(cancellationToken);
        }
        catch (HttpRequestException ex)
        {
            _logger.LogError(ex, "Failed to get content for path {Path} in repository {RepositoryId}", path, repositoryId);
            throw new AzureDevOpsClientException($"Failed to get content for path '{path}' in repository '{repositoryId}'", ex);
        }
    }

    /// <summary>
    /// Downloads the file from specified path
    /// </summary>
    /// <param name="downloadUrl">The url of the file</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>The file stream</returns>
    public async Task<Stream> DownloadFile(
        string downloadUrl,
        CancellationToken cancellationToken = default
    )
    {
        try
        {
            // ResponseHeadersRead returns as soon as the headers arrive, so the body is not
            // buffered in memory and is read straight from the connection. The response is
            // disposed here only when it failed, because disposing it would close the stream
            // handed back; the caller owns the returned stream and must dispose it.
            var response = await _httpClient.GetAsync(downloadUrl, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
            if (!response.IsSuccessStatusCode)
            {
                response.Dispose();
            }
            response.EnsureSuccessStatusCode();

            return await response.Content.ReadAsStreamAsync(cancellationToken);
        }
        catch (HttpRequestException ex)
        {
            _logger.LogError(ex, "Failed to download file from {DownloadUrl}", downloadUrl);
            throw new AzureDevOpsClientException($"Failed to download file from {downloadUrl}", ex);
        }
    }

    /// <summary>
    /// Deletes a file at a specified path and creates a commit
    /// </summary>
    /// <param name="repositoryId">Repository ID</param>
    /// <param name="branch">The branch to delete file from</param>
    /// <param name="path">Path of the item</param>
    /// <param name="message">The commit message</param>
    /// <param name="cancellationToken">Cancellation token</param>
    public async Task DeleteFile(
            string repositoryId,
            string branch,
            string path,
            string message,
            CancellationToken cancellationToken = default)
    {
        try
        {
            // The branch list is read first because the push must carry the branch's current
            // commit as OldObjectId. The service applies the push against that commit, so the
            // delete is tied to the head seen at this moment.
            var branches = await GetBranches(repositoryId, cancellationToken);
            // The branch is matched by exact, case-sensitive name against the stripped names. An
            // unknown branch throws here, before any push is built or sent.
            var branchInfo = branches.FirstOrDefault(b => b.Name == branch) ??
                throw new AzureDevOpsClientException($"Branch '{branch}' not found in repository '{repositoryId}'");

            var pushData = new AzureDevOpsPushDto
            {
                RefUpdates = new[]
                {
                    new RefUpdate
                    {
                        // The ref name is rebuilt with the "refs/heads/" prefix because
                        // GetBranches strips it from the names it returns; the branch argument is
                        // expected in that short form, for example "main" becomes
                        // "refs/heads/main".
                        Name = $"refs/heads/{branch}",
                        OldObjectId = branchInfo.ObjectId
                    }
                },
                Commits = new[]
                {
                    new Commit
                    {
                        Changes = new[]
                        {
                            new Change
                            {
                                // A single "delete" change for one path; the commit holds no other
                                // changes.
                                ChangeType = "delete",
                                Item = new ItemPath { Path = path }
                            }
                        },
                        Comment = message
                    }
                }
            };

            var url = _urlBuilder.WithRepository(repositoryId).BuildPushUrl();
            // The push body is serialized with default options, so property names go out exactly
            // as the DTO members are spelled rather than through the case-insensitive options used
            // for reading.
            var content = new StringContent(JsonSerializer.Serialize(pushData), Encoding.UTF8, "application/json");

            // The response is disposed once the status is checked, since its body is not read.
            using var response = await _httpClient.PostAsync(url, content, cancellationToken);

            response.EnsureSuccessStatusCode();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to delete file at path {Path} in repository {RepositoryId} on branch {Branch}", path, repositoryId, branch);
            throw;
        }
    }

    #region DTO Classes

    /// <summary>
    /// DTO for repository data from Azure DevOps API
    /// </summary>
    [Serializable]
    public sealed class AzureDevOpsRepositoryDto
    {
        /// <summary>
        /// Gets or sets the unique identifier of the repository
        /// </summary>
        public required string Id { get; init; }

        /// <summary>
        /// Gets or sets the name of the repository
        /// </summary>
        public required string Name { get; init; }

        /// <summary>
        /// Gets or sets the URL of the repository
        /// </summary>
        public required string Url { get; init; }

        /// <summary>
        /// Gets or sets the project of the repository
        /// </summary>
        public required ProjectReference Project { get; init; }

        /// <summary>
        /// Gets or sets the default branch of the repository
        /// </summary>
        public string? DefaultBranch { get; init; }

        /// <summary>
        /// Gets or sets the remote URL of the repository
        /// </summary>
        public required string RemoteUrl { get; init; }

        /// <summary>
        /// Gets or sets the size of the repository in bytes
        /// </summary>
        public required long Size { get; init; }
    }

    /// <summary>
    /// DTO for reference to a project of given repository
    /// </summary>
    [Serializable]
    public sealed class ProjectReference
    {
        /// <summary>
        /// Gets or sets the unique identifier of the project
        /// </summary>
        public required string Id { get; init; }

        /// <summary>
        /// Gets or sets the name of the project
        /// </summary>
        public required string Name { get; init; }
    }

    /// <summary>
    /// DTO for list response from Azure DevOps API
    /// </summary>
    /// <typeparam name="T">Type of the list items</typeparam>
    private sealed class AzureDevOpsListResponse<T>
    {
        /// <summary>
        /// Gets or sets the list of items
        /// </summary>
        public List<T>? Value { get; init; }
    }

    /// <summary>
    /// DTO for project data from Azure DevOps API
    /// </summary>
    [Serializable]
    private sealed class AzureDevOpsProjectDto
    {
        /// <summary>
        /// Gets or sets the unique identifier of the project
        /// </summary>
        public required string Id { get; init; }

        /// <summary>
        /// Gets or sets the name of the project
        /// </summary>
        public required string Name { get; init; }

        /// <summary>
        /// Gets or sets the description of the project
        /// </summary>
        public string? Description { get; init; }

        /// <summary>
        /// Gets or sets the URL of the project
        /// </summary>
        public required string Url { get; init; }

        /// <summary>
        /// Gets or sets the state of the project
        /// </summary>
        public required string State { get; init; }
    }

    /// <summary>
    /// DTO for branch data from Azure DevOps API
    /// </summary>
    [Serializable]
    private sealed class AzureDevOpsBranchDto
    {
        /// <summary>
        /// Gets or sets the name of the branch
        /// </summary>
        public required string Name { get; init; }

        /// <summary>
        /// Gets or sets the object ID of the branch
        /// </summary>
        public required string ObjectId { get; init; }
    }

    /// <summary>
    /// DTO for item data from Azure DevOps API
    /// </summary>
    [Serializable]
    private sealed class AzureDevOpsItemDto
    {
        /// <summary>
        /// Gets or sets the object ID of the item
        /// </summary>
        public required string ObjectId { get; init; }

        /// <summary>
        /// Gets or sets the path of the item
        /// </summary>
        public required string Path { get; init; }

        /// <summary>
        /// Gets or sets whether the item is a folder
        /// </summary>
        public bool IsFolder { get; init; }

        /// <summary>
        /// Gets or sets the size of the item in bytes
        /// </summary>
        public long Size { get; init; }

        /// <summary>
        /// Gets or sets the URL of the item
        /// </summary>
        public required string Url { get; init; }
    }

    /// <summary>
    /// DTO for push data to Azure DevOps API
    /// </summary>
    private sealed class AzureDevOpsPushDto
    {
        /// <summary>
        /// Gets or sets the ref updates
        /// </summary>
        public required RefUpdate[] RefUpdates { get; init; }

        /// <summary>
        /// Gets or sets the commits
        /// </summary>
        public required Commit[] Commits { get; init; }
    }

    /// <summary>
    /// DTO for ref update data to Azure DevOps API
    /// </summary>
    private sealed class RefUpdate
    {
        /// <summary>
        /// Gets or sets the name of the ref
        /// </summary>
        public required string Name { get; init; }

        /// <summary>
        /// Gets or sets the old object ID of the ref
        /// </summary>
        public required string OldObjectId { get; init; }
    }

    /// <summary>
    /// DTO for commit DTO to Azure DevOps API
    /// </summary>
    private sealed class Commit
    {
        /// <summary>
        /// Gets or sets the comment of the commit
        /// </summary>
        public required string Comment { get; init; }

        /// <summary>
        /// Gets or sets the changes of the commit
        /// </summary>
        public required Change[] Changes { get; init; }
    }

    /// <summary>
    /// DTO for change data to Azure DevOps API
    /// </summary>
    private sealed class Change
    {
        /// <summary>
        /// Gets or sets the change type
        /// </summary>
        public required string ChangeType { get; init; }

        /// <summary>
        /// Gets or sets the item path
        /// </summary>
        public required ItemPath Item { get; init; }
    }

    /// <summary>
    /// DTO for item path data to Azure DevOps API
    /// </summary>
    private sealed class ItemPath
    {
        /// <summary>
        /// Gets or sets the path
        /// </summary>
        public required string Path { get; init; }
    }

    #endregion
}
