/*
 * Talks to a Gitea server's HTTP API to page through the authenticated user's repositories, read
 * one repository or its branches, and delete a file on a branch. Every call builds its URL with a
 * GiteaUrlBuilder tied to the configured domain, sends it through the injected HttpClient, checks
 * for a success status and deserializes the body case-insensitively. Listing repositories first
 * fetches the current user to get the id for the search. Deleting a file first fetches the file's
 * metadata to get its sha. Failures are logged and rethrown as GiteaClientException carrying the
 * inner message.
 */
using Microsoft.Extensions.Logging;

using Mddso.Common.Helpers;
using Mddso.Common.Models.Pagination;

using Jalridex.Mddso.SourceCode.Exceptions.Gitea;
using Jalridex.Mddso.SourceCode.Models.Gitea;

using System.Net.Http.Json;
using System.Text;
using System.Text.Json;

namespace Jalridex.Mddso.SourceCode.Clients.Gitea;

public sealed class GiteaClient : IGiteaClient
{
    private readonly HttpClient _httpClient;
    private readonly ILogger<GiteaClient> _logger;
    /// <summary>
    /// Built once from the credentials' Domain. The credentials object is not kept, so the domain
    /// is the only part of it this client reads.
    /// </summary>
    private readonly GiteaUrlBuilder _urlBuilder;

    public GiteaClient(
        HttpClient httpClient,
        GiteaCredentialsMessage credentials,
        ILogger<GiteaClient> logger)
    {
        _httpClient = httpClient;
        _logger = logger;
        _urlBuilder = new GiteaUrlBuilder(credentials.Domain);
    }

    /// <summary>
    /// Costs two requests per page: the authenticated-user lookup and the search itself. A missing
    /// body, missing Data or Ok set to false yields an empty page marked last, so a caller's paging
    /// loop stops. Otherwise the page counts as last only when the response's Link header offers no
    /// next page.
    /// </summary>
    public async Task<GiteaPage> GetRepositoriesPage(
        PageBasedPagination pagination,
        string search,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // Runs on every page request. A failure here arrives already wrapped, and the general
            // catch below wraps it again, so the message carries both prefixes.
            var authenticatedUser = await GetAuthenticatedUser(cancellationToken);
            var userId = authenticatedUser.Id.ToString();

            var url = _urlBuilder.BuildGetRepositoriesUrl(
                userId,
                search,
                pagination.Page,
                pagination.PageSize);
            var httpResponse = await _httpClient.GetAsync(url, cancellationToken);
            // A non-success status throws HttpRequestException, which the general catch turns into
            // GiteaClientException.
            httpResponse.EnsureSuccessStatusCode();

            var content = await httpResponse.Content.ReadAsStringAsync(cancellationToken);
            var response = JsonSerializer.Deserialize<GiteaRepositorySearchResponse>(content, JsonSerializerHelper.CaseInsensitiveSerializerOptions);
            if (response?.Data == null || !response.Ok)
            {
                _logger.LogInformation("No repositories found");
                _logger.LogDebug("Gitea get repositories response: Ok={Ok}, DataCount={DataCount}", response?.Ok, response?.Data?.Count ?? 0);
                return new GiteaPage { Repositories = new List<GiteaRepo>(), IsLastPage = true };
            }

            // Paging is judged from the headers of the same response, not from the body, since the
            // body holds only Ok and Data.
            var hasNextPage = HasNextPage(httpResponse);

            return new GiteaPage { Repositories = response.Data, IsLastPage = !hasNextPage };
        }
        catch (JsonException ex)
        {
            // This catch must precede the general one so that deserialization errors get their own
            // message instead of the listing message.
            _logger.LogError(ex, "Failed to deserialize Gitea repository search response");
            throw new GiteaClientException($"Failed to deserialize Gitea repository search response: {ex.Message}");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to list Gitea repositories");
            throw new GiteaClientException($"Failed to list Gitea repositories: {ex.Message}");
        }
    }

    /// <summary>
    /// Returns null only when the body itself deserializes to null. A not-found or any other error
    /// status throws GiteaClientException instead of returning null.
    /// </summary>
    public async Task<GiteaRepo?> GetRepository(
        string repositoryFullName,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var url = _urlBuilder.BuildGetRepositoryUrl(repositoryFullName);
            var httpResponse = await _httpClient.GetAsync(url, cancellationToken);
            httpResponse.EnsureSuccessStatusCode();

            var content = await httpResponse.Content.ReadAsStringAsync(cancellationToken);
            return JsonSerializer.Deserialize<GiteaRepo>(content, JsonSerializerHelper.CaseInsensitiveSerializerOptions);
        }
        catch (JsonException ex)
        {
            _logger.LogError(ex, "Failed to deserialize Gitea repository response for {repositoryName}", repositoryFullName);
            throw new GiteaClientException($"Failed to deserialize Gitea repository response for '{repositoryFullName}': {ex.Message}");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to get Gitea repository {repositoryName}", repositoryFullName);
            throw new GiteaClientException($"Failed to get Gitea repository '{repositoryFullName}': {ex.Message}");
        }
    }

    /// <summary>
    /// With no pagination, null page and size are passed to the URL builder. A null or empty result
    /// comes back as a new empty list, so callers never receive null.
    /// </summary>
    public async Task<List<GiteaBranch>> GetBranches(
        string repositoryFullName,
        PageBasedPagination? pagination,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var url = _urlBuilder.BuildGetBranchesUrl(repositoryFullName, pagination?.Page, pagination?.PageSize);
            var httpResponse = await _httpClient.GetAsync(url, cancellationToken);
            httpResponse.EnsureSuccessStatusCode();

            var content = await httpResponse.Content.ReadAsStringAsync(cancellationToken);
            var giteaBranches = JsonSerializer.Deserialize<List<GiteaBranch>>(content, JsonSerializerHelper.CaseInsensitiveSerializerOptions);

            if (giteaBranches == null || !giteaBranches.Any())
            {
                _logger.LogInformation("No branches found");
                return new List<GiteaBranch>();
            }

            return giteaBranches;
        }
        catch (JsonException ex)
        {
            _logger.LogError(ex, "Failed to deserialize Gitea branches response for {repositoryName}", repositoryFullName);
            throw new GiteaClientException($"Failed to deserialize branches response for '{repositoryFullName}': {ex.Message}");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to get Gitea branches for {repositoryName}", repositoryFullName);
            throw new GiteaClientException($"Failed to get branches for '{repositoryFullName}': {ex.Message}");
        }
    }

    /// <summary>
    /// Needs two requests: the file's metadata on the given branch, to obtain its current sha, and
    /// then a DELETE carrying that sha, the branch and the commit message. The sha sent is the one
    /// read just before, so it reflects the file as it was at that moment.
    /// </summary>
    public async Task DeleteFile(
        string repositoryFullName,
        string branch,
        string filePath,
        string message,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var fileMetadata = await GetFileMetadata(repositoryFullName, filePath, branch, cancellationToken);

            var url = _urlBuilder.BuildDeleteFileUrl(repositoryFullName, filePath);
            // Anonymous type serialized with default options, so the JSON property names stay
            // lowercase exactly as written: sha, branch, message.
            var body = new
            {
                sha = fileMetadata.FileContents.Sha,
                branch,
                message
            };
            var jsonContent = JsonSerializer.Serialize(body);
            var stringContent = new StringContent(jsonContent, Encoding.UTF8, "application/json");

            // Built by hand because HttpClient.DeleteAsync takes no content, and this DELETE must
            // carry a JSON body.
            using var requestMessage = new HttpRequestMessage(HttpMethod.Delete, url)
            {
                Content = stringContent
            };

            var httpResponse = await _httpClient.SendAsync(requestMessage, cancellationToken);
            httpResponse.EnsureSuccessStatusCode();
        }
        catch (Exception ex)
        {
            // One catch covers the metadata lookup, serialization and the send. Every failure,
            // including one already wrapped by GetFileMetadata, gets this single message prefix.
            _logger.LogError(ex, "Failed to delete Gitea file {filePath} in repository {repositoryName}", filePath, repositoryFullName);
            throw new GiteaClientException($"Failed to delete Gitea file '{filePath}' in repository '{repositoryFullName}': {ex.Message}");
        }
    }

    /// <summary>
    /// Identifies whoever the injected HttpClient is authenticated as. A null body is treated as an
    /// error rather than an empty result, because the repository listing needs a user id.
    /// </summary>
    private async Task<GiteaUser> GetAuthenticatedUser(CancellationToken cancellationToken)
    {
        try
        {
            var url = _urlBuilder.BuildGetAuthenticatedUserUrl();
            var httpResponse = await _httpClient.GetAsync(url, cancellationToken);
            httpResponse.EnsureSuccessStatusCode();

            var content = await httpResponse.Content.ReadAsStringAsync(cancellationToken);
            var response = JsonSerializer.Deserialize<GiteaUser>(content, JsonSerializerHelper.CaseInsensitiveSerializerOptions);
            if (response == null)
            {
                _logger.LogInformation("Could not retrieve authenticated user with the provided Gitea credentials");
                // Thrown inside the try, so the general catch below logs it again and rewraps it
                // with the same text repeated.
                throw new GiteaClientException("Could not retrieve authenticated user with the provided Gitea credentials");
            }

            return response;
        }
        catch (JsonException ex)
        {
            _logger.LogError(ex, "Failed to deserialize Gitea authenticated user response");
            throw new GiteaClientException($"Failed to deserialize Gitea authenticated user response: {ex.Message}");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Could not retrieve authenticated user with the provided Gitea credentials");
            throw new GiteaClientException($"Could not retrieve authenticated user with the provided Gitea credentials: {ex.Message}");
        }
    }

    /// <summary>
    /// Looks up the file at filePath on the given branch. A null result throws rather than
    /// returning null, so DeleteFile does not need to null-check the metadata object before reading
    /// from it.
    /// </summary>
    private async Task<GiteaFileMetadata> GetFileMetadata(
        string repositoryFullName,
        string filePath,
        string branch,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var url = _urlBuilder.BuildGetFileMetadataUrl(repositoryFullName, filePath, branch);
            var httpResponse = await _httpClient.GetAsync(url, cancellationToken);
            httpResponse.EnsureSuccessStatusCode();

            var content = await httpResponse.Content.ReadAsStringAsync(cancellationToken);
            var fileMetadata = JsonSerializer.Deserialize<GiteaFileMetadata>(content, JsonSerializerHelper.CaseInsensitiveSerializerOptions);

            if (fileMetadata == null)
            {
                _logger.LogInformation("No metadata found for file {filePath}", filePath);
                // Thrown inside the try, so the general catch rewraps it and prefixes the message
                // a second time.
                throw new GiteaClientException($"Failed to get Gitea file metadata for '{filePath}' in repository '{repositoryFullName}': File metadata was null");
            }

            return fileMetadata;
        }
        catch (JsonException ex)
        {
            _logger.LogError(ex, "Failed to deserialize Gitea file metadata response for {filePath} in repository {repositoryName}", filePath, repositoryFullName);
            throw new GiteaClientException($"Failed to deserialize Gitea file metadata response for '{filePath}' in repository '{repositoryFullName}': {ex.Message}");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to get Gitea file metadata for {filePath} in repository {repositoryName}", filePath, repositoryFullName);
            throw new GiteaClientException($"Failed to get Gitea file metadata for '{filePath}' in repository '{repositoryFullName}': {ex.Message}");
        }
    }

    /// <summary>
    /// Reports a next page only when some Link header value contains rel="next", ignoring case. A
    /// missing Link header means the last page. For example, a value listing rel="next" and
    /// rel="last" gives true, while one listing only rel="prev" and rel="first" gives false.
    /// </summary>
    private static bool HasNextPage(HttpResponseMessage response)
    {
        if (!response.Headers.TryGetValues("Link", out var linkValues))
        {
            return false;
        }

        return linkValues.Any(value =>
            value.Contains("rel=\"next\"", StringComparison.OrdinalIgnoreCase));
    }
}
