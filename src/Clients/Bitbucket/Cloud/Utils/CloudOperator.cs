/*
 * Wraps the Bitbucket Cloud REST calls that list repositories, branches, directory entries, files
 * and commits, and maps cloud repository models into the client-facing model. Most calls build a
 * relative "2.0/repositories/..." URL, fetch it through BitbucketClientHelper.GetAsync with the
 * shared retry handler, and follow each response's Next link until it is empty. When a pagination
 * object is passed, repository and branch listing stop after the first fetched page.
 * GetClientRepositoriesPage builds on GetCloudRepositoriesPage and converts each result through
 * ToBitbucketClientRepository. GetCommits calls the HttpClient directly, and GetFiles pages by
 * start offset using a Data Center response shape.
 */
namespace Jalridex.Mddso.SourceCode.Clients.Bitbucket.Cloud.Utils;

using Exceptions.Bitbucket;
using Models.Bitbucket.Client;
using global::Mddso.Common.Helpers;
using System.Net.Http.Json;
using Classes;
using Models.Bitbucket.Client.Bitbucket_Cloud;
using Helpers.Bitbucket;
using global::Mddso.Common.Extensions;
using global::Mddso.Common.Models.Pagination;
using System.Text.Json;
using Constants;


public static class CloudOperator
{
    /// <summary>
    /// Base64 of the full name, so two repositories get the same id only when their full names
    /// match.
    /// </summary>
    public static string EncodeId(BitbucketCloudRepository repository)
        => repository.FullName.EncodeToBase64();

    public static async Task<BitbucketClientPage> GetClientRepositoriesPage(string workspaceSlug, HttpClientRetryHandler httpClientRetryHandler, string? projectName = null, PageBasedPagination? pagination = null, string? search = null, CancellationToken cancellationToken = default)
    {
        // Both branches call the same method, with a null or empty projectName passed as null so
        // that no project filter is added. A null page raises BitbucketClientException.
        var page = (string.IsNullOrEmpty(projectName) ? await GetCloudRepositoriesPage(workspaceSlug, httpClientRetryHandler, null, pagination, search, cancellationToken) : await GetCloudRepositoriesPage(workspaceSlug, httpClientRetryHandler, projectName, pagination, search, cancellationToken)) 
                   ?? throw new BitbucketClientException($"Internal error: repositories returned are null!");
            
        // A null Repositories list counts as empty, and null entries are dropped so the mapper
        // never receives null.
        var clientRepos = (page.Repositories ?? new())
            .Where(repo => repo != null)
            .Select(ToBitbucketClientRepository)
            .ToList();

        return new BitbucketClientPage
        {
            Repositories = clientRepos,
            IsLastPage = page.IsLastPage
        };
    }
    
    public static async Task<BitbucketCloudPage> GetCloudRepositoriesPage(string workspaceSlug, HttpClientRetryHandler httpClientRetryHandler, string? projectName = null, PageBasedPagination? pagination = null, string? search = null, CancellationToken cancellationToken = default)
    {
        var repositories = new List<BitbucketCloudRepository>();

        var pageSize = pagination?.PageSize ?? BitbucketConstants.BitbucketCloudApiMaxPageSize;
        // No page parameter is added for a null pagination, a null page, or a page of zero or
        // below. Page 3 gives "&page=3".
        string pagePart = pagination?.Page > 0 ? $"&page={pagination.Page}" : "";

        // Both filters go into one q value, joined with AND and escaped as a whole.
        var projectNameFilter = projectName == null ? "" : $"project.name=\"{projectName}\"";
        // The slug search is lowercased. For project "Core" and search "Api", the q value is
        // project.name="Core" AND slug~"api", escaped once.
        var slugFilter = string.IsNullOrWhiteSpace(search) ? "" : $"slug~\"{search.ToLower()}\"";
        var queryFilter = string.Join(" AND ", new[] { projectNameFilter, slugFilter }.Where(filter => filter != ""));
        
        var url = $"2.0/repositories/{workspaceSlug}?pagelen={pageSize}{pagePart}{(queryFilter == "" ? "" : "&q=" + Uri.EscapeDataString(queryFilter))}";

        while (!string.IsNullOrEmpty(url))
        {
            var response = await BitbucketClientHelper.GetAsync<BitbucketCloudResponse<BitbucketCloudRepository>>(url, httpClientRetryHandler, cancellationToken);

            repositories.AddRange(response.Values);

            // Next is read before the pagination check, so IsLastPage still shows whether the
            // server offered another page.
            url = response.Next;

            // With pagination, exactly one request is made. Without it, every page is merged into
            // the result.
            if (pagination != null)
                break;
        }
        
        return new BitbucketCloudPage
        {
            Repositories = repositories,
            IsLastPage = url == null
        };
    }

    public static async Task<List<BitbucketCloudBranch>> GetAllBranches(string repositoryFullName, string search, Pagination pagination, HttpClientRetryHandler httpClientRetryHandler, CancellationToken cancellationToken = default)
    {
        var branches = new List<BitbucketCloudBranch>();

        var pageSize = pagination?.PageSize ?? BitbucketConstants.BitbucketCloudApiMaxPageSize;
        var pagePart = pagination?.Page > 0 ? $"&page={pagination.Page}" : "";
        // Unlike the repository slug filter, the branch name filter keeps the search text's case.
        var searchFilter = string.IsNullOrWhiteSpace(search) ? "" : "&q=" + Uri.EscapeDataString($"name~\"{search}\"");
        
        var url = $"2.0/repositories/{repositoryFullName}/refs/branches?pagelen={pageSize}{pagePart}{searchFilter}";

        while (!string.IsNullOrEmpty(url))
        {
            var response = await BitbucketClientHelper.GetAsync<BitbucketCloudResponse<BitbucketCloudBranch>>(url, httpClientRetryHandler, cancellationToken);

            branches.AddRange(response.Values);

            // The loop breaks before Next is read, so a paged call makes one request, and the
            // returned list cannot show whether more branches exist.
            if (pagination != null)
                break;
            
            url = response.Next;
        }

        return branches;
    }
    
    public static async Task<BitbucketCloudCommitsResponse> GetCommits(string ownerFilter, string repositorySlug, string filePath, string branch, HttpClientRetryHandler httpClientRetryHandler,
        CancellationToken cancellationToken = default)
    {
        var httpClient = httpClientRetryHandler.BitbucketHttpClient;
        // The absolute URL is built from the client's BaseAddress because the request bypasses
        // BitbucketClientHelper. The path and the include value are both escaped.
        var url = $"{httpClient.BaseAddress}2.0/repositories/{ownerFilter}/{repositorySlug}/commits?path={Uri.EscapeDataString(filePath)}&include={Uri.EscapeDataString(branch)}";

       using var response = await httpClient.GetAsync(url, cancellationToken);

       if (!response.IsSuccessStatusCode)
           throw new BitbucketClientException($"Failed to retrieve commits for file: {filePath} in branch {branch}");

       var jsonResponse = await response.Content.ReadAsStringAsync(cancellationToken);

       // Property names match case-insensitively. A JSON null body deserializes to null and is
       // reported as missing history.
       var commitsResponse = JsonSerializer.Deserialize<BitbucketCloudCommitsResponse>(jsonResponse, JsonSerializerHelper.CaseInsensitiveSerializerOptions);

       return commitsResponse ?? throw new BitbucketClientException("No commit history found.");
    }

    public static async Task<List<BitbucketCloudRepositoryContent>> GetContent(string repositoryFullName, string path,
        HttpClientRetryHandler httpClientRetryHandler, string reference = "", CancellationToken cancellationToken = default)
    {
        var contentList = new List<BitbucketCloudRepositoryContent>();

        // The reference is added as a raw path segment before the path. An empty reference omits
        // it.
        var refSubUrl = !string.IsNullOrWhiteSpace(reference) ? $"{reference}/" : "";
        
        // An empty or whitespace path, or a null result from EncodePath, lists the root of the
        // source tree.
        var encodedPath = string.IsNullOrWhiteSpace(path) ? "" : CloudHelper.EncodePath(path) ?? "";
        
        // Always requests the API's largest page and follows every Next link, so the whole
        // directory listing is returned.
        var url = $"2.0/repositories/{repositoryFullName}/src/{refSubUrl}{encodedPath}?pagelen={BitbucketConstants.BitbucketCloudApiMaxPageSize}";

        while (!string.IsNullOrEmpty(url))
        {
            var response = await BitbucketClientHelper.GetAsync<BitbucketCloudResponse<BitbucketCloudRepositoryContent>>(url, httpClientRetryHandler, cancellationToken);

            contentList.AddRange(response.Values);

            url = response.Next;
        }

        return contentList;
    }

    
    public static async Task<List<string>> GetFiles(string ownerFilter, string repositorySlug, HttpClientRetryHandler httpClientRetryHandler, string? reference = null, CancellationToken cancellationToken = default)
    {
        var contentList = new List<string>();
        // The reference is treated as a branch name under refs/heads and is escaped.
        var refSubUrl = !string.IsNullOrWhiteSpace(reference) ? $"?at=refs/heads/{Uri.EscapeDataString(reference)}" : "";
        
        // Ensures a trailing slash so that an owner such as "projects/KEY" joins as
        // "projects/KEY/repos/...".
        if (!ownerFilter.EndsWith('/'))
            ownerFilter += '/';
        
        var url = $"rest/api/latest/{ownerFilter}repos/{repositorySlug}/files{refSubUrl}";

        // Paging begins at start 0, the first entry. A missing next start becomes 0, which the loop
        // condition treats as "no more pages".
        int start = 0;

        Models.Bitbucket.Client.Bitbucket_Datacenter.BitbucketDataCenterResponse<string> response;

        do
        {
            // Picks "?" or "&" for joining the start parameter, depending on whether the at query
            // already exists.
            bool noRefOnUrl = string.IsNullOrWhiteSpace(refSubUrl);
        
            // Builds the paging query from the current start offset, with null and 100 as the
            // other arguments.
            var startQueryParam = CloudHelper.GeneratePaginationQueryParam(null, start, 100);
        
            var finalUrl = $"{url}{(noRefOnUrl ? "?" : "&")}{startQueryParam}";
        
            response = await BitbucketClientHelper.GetAsync<Models.Bitbucket.Client.Bitbucket_Datacenter.BitbucketDataCenterResponse<string>>(finalUrl, httpClientRetryHandler, cancellationToken);

            contentList.AddRange(response.Values);

            // A missing next start becomes 0, which ends the loop. Paging continues only while the
            // page is not marked last, was non-empty, and has a nonzero next start.
            start = response.NextStartPage ?? default;

        } while (response is { IsLastPage: false, Values.Count: not 0 } && start != default);

        return contentList;
    }

    public static async Task<BitbucketCloudCommit> GetCommit(string repositoryFullName, string hash, HttpClientRetryHandler httpClientRetryHandler, CancellationToken cancellationToken = default)
    {
        // A single GET, with the hash inserted into the path unescaped.
        return await BitbucketClientHelper.GetAsync<BitbucketCloudCommit>($"2.0/repositories/{repositoryFullName}/commit/{hash}", httpClientRetryHandler, cancellationToken);
    }
    
    /// <summary>
    /// Name and FullName both take the full name, and DefaultBranch is empty when there is no main
    /// branch. Workspace and Project are read without null checks, so both must be present.
    /// </summary>
    public static BitbucketClientRepository ToBitbucketClientRepository(BitbucketCloudRepository repository) => new ()
    {
        Id = EncodeId(repository),
        Name = repository.FullName,
        Slug = repository.Slug,
        FullName = repository.FullName,
        Description = repository.Description,
        
        ParentWorkspace = new BitbucketClientWorkspace
        {
            Name = repository.Workspace.Name,
            Slug = repository.Workspace.Slug,
            Uuid = repository.Workspace.Uuid
        },
        
        ParentBitbucketClientProject = new BitbucketClientProject
        {
            Name = repository.Project.Name,
            Key = repository.Project.Key,
            Uuid = repository.Project.Uuid,
            Type = repository.Project.Type
        },

        IsPrivate = repository.IsPrivate,

        CreatedOn = repository.CreatedOn,
        UpdatedOn = repository.UpdatedOn,

        DefaultBranch = repository.MainBranch?.Name ?? "",
        Size = repository.Size
    };
}
