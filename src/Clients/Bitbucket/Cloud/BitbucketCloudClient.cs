/*
 * Wraps an HttpClient in a retry handler and turns Bitbucket Cloud API responses into the shared
 * repository, branch and content models. Reads go through BitbucketClientHelper.GetAsync or
 * CloudOperator with the one retry handler, while UpdateFile posts with the bare HttpClient.
 * Listing repositories either queries one workspace directly, or walks every workspace from
 * GetWorkspaces and cuts the requested page from the combined list in memory. GetAllFilesAndInfo
 * builds on GetAllContentsByRef, which looks up commit dates, so a full file walk makes one
 * listing call per directory plus one commit call per distinct commit in each listing.
 */
using System.Net;
using Mddso.Common.Extensions;
using Mddso.Common.Models.Pagination;
using Mddso.Common.Services.Interfaces;
using Jalridex.Mddso.SourceCode.Classes;
using Jalridex.Mddso.SourceCode.Clients.Bitbucket.Cloud.Utils;
using Jalridex.Mddso.SourceCode.Constants;
using Jalridex.Mddso.SourceCode.Exceptions.Bitbucket;
using Jalridex.Mddso.SourceCode.Helpers.Bitbucket;
using Jalridex.Mddso.SourceCode.Models.Bitbucket;
using Jalridex.Mddso.SourceCode.Models.Bitbucket.Client;
using Jalridex.Mddso.SourceCode.Models.Bitbucket.Client.Bitbucket_Cloud;

namespace Jalridex.Mddso.SourceCode.Clients.Bitbucket.Cloud;

/// <summary>
/// Talks to the Bitbucket Cloud API (2.0) for repositories, branches, contents and file updates.
/// Repository ids are the base64 form of "workspace/slug".
/// </summary>
public sealed class BitbucketCloudClient : IBitbucketCloudClient
{
    /// <summary>
    /// HttpClient with the default Basic authorization used exclusively by this client.
    /// </summary>
    private readonly HttpClientRetryHandler HttpClientRetryHandler;

    /// <summary>
    /// Takes an HttpClient that already carries the Cloud API base address and the authorization.
    /// </summary>
    public BitbucketCloudClient(HttpClient bitbucketHttpClient)
    {
        // The HttpClient is checked by the helper before it is wrapped, and this one handler is
        // shared by every call of the instance, including the raw HttpClient that UpdateFile and
        // the credential getters reach through it.
        HttpClientRetryHandler = new HttpClientRetryHandler(BitbucketClientHelper.CheckBitbucketHttpClient(bitbucketHttpClient), BitbucketClientHelper.BuildRetryPolicy());
    }

    public BitbucketClientType ClientType => BitbucketClientType.Cloud;

    /// <summary>
    /// Both getters return an empty string, not null, when the client has no default Authorization
    /// header.
    /// </summary>
    public string GetScheme() => HttpClientRetryHandler.BitbucketHttpClient.DefaultRequestHeaders.Authorization?.Scheme ?? "";

    public string GetCredential() => HttpClientRetryHandler.BitbucketHttpClient.DefaultRequestHeaders.Authorization?.Parameter ?? "";

    public async Task<BitbucketClientPage> GetRepositoriesPage(PageBasedPagination? pagination = null, string? contentFilter = null, string? search = null, CancellationToken cancellationToken = default)
    {
        // A non-blank filter is taken as the workspace to list, and pagination and search are
        // passed on so the page comes from that call; a whitespace-only filter counts as none.
        if (!string.IsNullOrWhiteSpace(contentFilter))
        {
            return await CloudOperator.GetClientRepositoriesPage(contentFilter, HttpClientRetryHandler, null, pagination, search, cancellationToken);
        }

        // Without a workspace the repositories of every workspace of the user are gathered, and a
        // requested page is cut from that whole list.
        var repositories = new List<BitbucketClientRepository>();
        foreach (var workspace in await GetWorkspaces(cancellationToken))
        {
            // Each workspace is queried with null pagination and its repositories are appended in
            // workspace order; a null Repositories list adds nothing.
            var workspacePage = await CloudOperator.GetClientRepositoriesPage(workspace, HttpClientRetryHandler, null, null, search, cancellationToken);
            repositories.AddRange(workspacePage.Repositories ?? []);
        }

        if (pagination is null)
        {
            return new BitbucketClientPage { Repositories = repositories, IsLastPage = true };
        }

        // Pages count from 1, and a page of zero or below is treated as page 1. For example, page
        // 3 with PageSize 20 skips 40, and with 55 repositories it returns the last 15, with
        // IsLastPage true because 60 is at least 55.
        var skip = (Math.Max(pagination.Page, 1) - 1) * pagination.PageSize;
        return new BitbucketClientPage
        {
            Repositories = repositories.Skip(skip).Take(pagination.PageSize).ToList(),
            IsLastPage = skip + pagination.PageSize >= repositories.Count
        };
    }

    public async Task<BitbucketClientRepository?> GetRepository(string repositoryFullName, CancellationToken cancellationToken = default)
    {
        // The argument is the plain workspace/slug full name, not the base64 id, and it goes into
        // the URL as given.
        var repository = await BitbucketClientHelper.GetAsync<BitbucketCloudRepository>($"2.0/repositories/{repositoryFullName}", HttpClientRetryHandler, cancellationToken);

        return CloudOperator.ToBitbucketClientRepository(repository);
    }

    public async Task<List<BitbucketClientBranch>> GetBranches(string repositoryFullName, string? search, Pagination? pagination, CancellationToken cancellationToken = default)
    {
        var branches = await CloudOperator.GetAllBranches(repositoryFullName, search, pagination, HttpClientRetryHandler, cancellationToken);

        return branches.Select(branch => new BitbucketClientBranch
        {
            Name = branch.Name,
            CommitSha = branch.Target.Hash
        }).ToList();
    }

    public async Task<List<string>> GetWorkspaces(CancellationToken cancellationToken = default)
    {
        var workspaces = new List<string>();
        // Starts at the first page of up to 100 workspaces. Each response's Next replaces the URL,
        // and the loop ends when a page has no Next, so the slugs of every page are returned in
        // order.
        var url = "2.0/user/workspaces?pagelen=100";

        while (!string.IsNullOrEmpty(url))
        {
            var response = await BitbucketClientHelper.GetAsync<BitbucketCloudResponse<BitbucketCloudWorkspaceAccess>>(url, HttpClientRetryHandler, cancellationToken);
            workspaces.AddRange(response.Values.Select(access => access.Workspace.Slug));
            url = response.Next;
        }

        return workspaces;
    }

    /// <summary>
    /// Reads the base64 (or, with decoded, the plain) "workspace/slug" of a repository.
    /// </summary>
    public IBitbucketIdentity GetIdentity(string repositoryId, bool decoded = false)
    {
        // With decoded false the id is base64-decoded first; for example, an id that decodes to
        // "team/app" yields owner "team" and slug "app".
        var fullName = decoded ? repositoryId : repositoryId.DecodeFromBase64();
        var parts = fullName.Split('/');

        // Exactly one slash with text on both sides is required, so "team/app/x", "team/" and a
        // name with no slash all throw ArgumentException.
        if (parts.Length != 2 || parts.Any(string.IsNullOrWhiteSpace))
            throw new ArgumentException($"Invalid Cloud repository ID format {fullName}");

        return new BitbucketCloudIdentity(parts[0], parts[1]);
    }

    /// <summary>
    /// The archive of a reference, served by the Cloud site rather than its API.
    /// </summary>
    public string GetRepositoryDownloadLink(string ownerFilter, string repositorySlug, string reference, ArchiveType archiveType)
    {
        if (string.IsNullOrWhiteSpace(reference))
            throw new BitbucketClientException("No reference provided for download link !");

        // The reference is escaped as a single URL segment, so a branch such as feature/x becomes
        // feature%2Fx, and the archive type adds the file extension after it.
        return $"{BitbucketConstants.BitbucketCloudUrl}{ownerFilter}/{repositorySlug}/get/{Uri.EscapeDataString(reference)}{archiveType.GetExtension()}";
    }

    /// <summary>
    /// Commits the form's files to the branch (POST src), outside the retry policy.
    /// </summary>
    public async Task UpdateFile(string ownerFilter, string repositorySlug, string path, string branch, MultipartFormDataContent contentData, CancellationToken cancellationToken = default)
    {
        var httpClient = HttpClientRetryHandler.BitbucketHttpClient;
        // The address joins the base address text directly to the relative path, so the base
        // address must end with a slash. Path and branch appear only in the error messages, and
        // the form alone decides what is committed.
        using var response = await httpClient.PostAsync($"{httpClient.BaseAddress}2.0/repositories/{ownerFilter}/{repositorySlug}/src", contentData, cancellationToken);

        // A 403 gets its own permission message; any other non-success status throws with the
        // status code and the response body.
        if (response.StatusCode == HttpStatusCode.Forbidden)
            throw new BitbucketClientException($"Permission denied: Unable to update file '{path}' in branch '{branch}'. Please check your access rights.");

        if (!response.IsSuccessStatusCode)
        {
            var errorContent = await response.Content.ReadAsStringAsync(cancellationToken);
            throw new BitbucketClientException($"Failed to update file: {path} in branch {branch}. {response.StatusCode}. {errorContent}");
        }
    }

    public async Task<string> GetLatestCommitForFile(string ownerFilter, string repositorySlug, string filePath, string branch, CancellationToken cancellationToken = default)
    {
        // An empty commit list throws rather than returning an empty hash.
        var commits = await CloudOperator.GetCommits(ownerFilter, repositorySlug, filePath, branch, HttpClientRetryHandler, cancellationToken);

        // Commits come newest first.
        return commits.Values.FirstOrDefault()?.Hash ?? throw new BitbucketClientException("No commits found for the specified file.");
    }

    /// <summary>
    /// The entries of one directory; each carries the commit the listing was read at, and that
    /// commit's date.
    /// </summary>
    public async Task<List<BitbucketClientRepositoryContent>> GetAllContentsByRef(string ownerFilter, string repositorySlug, string path, string? referenceName = null, CancellationToken cancellationToken = default)
    {
        var repositoryFullName = $"{ownerFilter}/{repositorySlug}";
        var contents = await CloudOperator.GetContent(repositoryFullName, path, HttpClientRetryHandler, referenceName ?? "", cancellationToken);

        // Dates are cached by commit hash for this one listing, so entries that share a commit
        // cost a single extra request; each call starts with an empty cache.
        var commitDates = new Dictionary<string, DateTime>();
        var contentList = new List<BitbucketClientRepositoryContent>();
        foreach (var content in contents)
        {
            if (!commitDates.TryGetValue(content.Commit.Hash, out var commitDate))
            {
                commitDate = (await CloudOperator.GetCommit(repositoryFullName, content.Commit.Hash, HttpClientRetryHandler, cancellationToken)).Date.UtcDateTime;
                commitDates[content.Commit.Hash] = commitDate;
            }

            // Name is the last path segment (src/app/Main.cs gives Main.cs). Any type other than
            // commit_directory or commit_file becomes a sub-repository, and a missing size becomes
            // 0.
            contentList.Add(new BitbucketClientRepositoryContent
            {
                Name = content.Path.Split('/').Last(),
                Hash = content.Commit.Hash,
                Path = content.Path,
                ObjType = content.Type switch
                {
                    "commit_directory" => BitbucketObjectTypes.Directory,
                    "commit_file" => BitbucketObjectTypes.File,
                    _ => BitbucketObjectTypes.SubRepository
                },
                Size = content.Size ?? 0,
                ContentLink = content.Links.Self.Href,
                CreatedAt = commitDate
            });
        }

        return contentList;
    }

    /// <summary>
    /// Every file of the reference, found by walking its directories.
    /// </summary>
    public async Task<List<BitbucketClientRepositoryContent>> GetAllFilesAndInfo(string ownerFilter, string repositorySlug, string? referenceName, CancellationToken cancellationToken = default)
    {
        var files = new List<BitbucketClientRepositoryContent>();
        // The walk is breadth-first from the root, given as an empty path, and every directory is
        // listed through GetAllContentsByRef, so commit dates are fetched again for each
        // directory.
        var directories = new Queue<string>([string.Empty]);

        while (directories.TryDequeue(out var directory))
        {
            foreach (var content in await GetAllContentsByRef(ownerFilter, repositorySlug, directory, referenceName, cancellationToken))
            {
                // Directories are queued for listing and files are collected; sub-repositories are
                // neither entered nor returned.
                if (content.ObjType == BitbucketObjectTypes.Directory)
                    directories.Enqueue(content.Path ?? string.Empty);
                else if (content.ObjType == BitbucketObjectTypes.File)
                    files.Add(content);
            }
        }

        return files;
    }
}
