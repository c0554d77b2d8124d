using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using MediatR;
using Microsoft.AspNetCore.WebUtilities;
using Mddso.Common.Services.Interfaces;
using Jalridex.Mddso.SourceCode.Exceptions.Bitbucket;
using Jalridex.Mddso.SourceCode.Clients.Bitbucket.DataCenter.Utils;
using Microsoft.Extensions.Logging;
using Jalridex.Mddso.SourceCode.Models.Bitbucket;
using Jalridex.Mddso.SourceCode.Models.Bitbucket.Client;
using Jalridex.Mddso.SourceCode.Models.Bitbucket.Client.Bitbucket_Datacenter;
using Jalridex.Mddso.SourceCode.Helpers.Bitbucket;
using System.Text.RegularExpressions;
using Mddso.Common.Extensions;
using Mddso.Common.Models.Pagination;
using System;
using Jalridex.Mddso.SourceCode.Classes;

namespace Jalridex.Mddso.SourceCode.Clients.Bitbucket.DataCenter
{
  /// <summary>
  /// Provides functionality to interact with the Bitbucket DataCenter API for repository, content, and branch operations.
  /// </summary>
  public sealed partial class BitbucketDataCenterClient : IBitbucketDataCenterClient
  {
    public BitbucketClientType ClientType { get; set; }

    private HttpClient httpClient;

    /// <summary>
    /// HttpClient with the default access token used exclusively by bitbucket clients.
    /// </summary>
    private readonly HttpClientRetryHandler HttpClientRetryHandler;

    /// <summary>
    /// Takes an HttpClient that already carries the Data Center base address and the Bearer
    /// authorization.
    /// </summary>
    public BitbucketDataCenterClient(HttpClient bitbucketHttpClient)
    {
      httpClient = BitbucketClientHelper.CheckBitbucketHttpClient(bitbucketHttpClient);
      HttpClientRetryHandler = new HttpClientRetryHandler(httpClient, BitbucketClientHelper.BuildRetryPolicy());
      ClientType = BitbucketClientType.DataCenter;
    }

    /// <summary>
    /// Authorization scheme used for the DefaultRequestHeaders.
    /// </summary>
    /// <returns>Authorization scheme</returns>
    public string GetScheme()
    {
      return HttpClientRetryHandler.BitbucketHttpClient.DefaultRequestHeaders.Authorization?.Scheme ?? "";
    }

    /// <summary>
    /// Authorization parameter used for the DefaultRequestHeaders.
    /// </summary>
    /// <returns>Authorization parameter</returns>
    public string GetCredential()
    {
      return HttpClientRetryHandler.BitbucketHttpClient.DefaultRequestHeaders.Authorization?.Parameter ?? "";
    }

    /// <summary>
    /// Serves as a regular expression pattern to parse the format of Bitbucket DataCenter IDs.
    /// </summary>
    [GeneratedRegex(@"^(projects|users)/([a-zA-Z0-9.%_-]+)/([a-zA-Z0-9._-]+)$")]
    private static partial Regex BitbucketDataCenterIdPattern();

    /// <summary>
    /// Returns a pages of all repositories from Bitbucket DataCenter.
    /// </summary>
    /// <param name="pagination">Pagination values.</param>
    /// <param name="search">Filter param to search repository name</param>
    /// <returns><see cref="BitbucketClientPage"/></returns>
    public async Task<BitbucketClientPage> GetRepositoriesPage(PageBasedPagination? pagination = null, string? search = null, CancellationToken cancellationToken = default)
    {
      var repositoryList = new List<BitbucketClientRepository>();
      // One listing call returns the page; each repository on it then costs one more request for
      // its default branch, so a page of N repositories makes N + 1 calls in sequence.
      var repositoriesPage = await DataCenterOperator.GetDataCenterRepositoriesPage(HttpClientRetryHandler, pagination, search, cancellationToken);

      foreach (var repository in repositoriesPage.Repositories ?? new List<BitbucketDataCenterRepository>())
      {
        var repositoryName = DataCenterHelper.GenerateRepositoryName(repository);
        var encodedName = DataCenterHelper.EncodeName(repositoryName);
        var repositoryFullName = DataCenterHelper.GenerateRepositoryFullName(repository);
        var encodedFullName = DataCenterHelper.EncodeFullName(repositoryFullName);
        // The id is built from the raw repository before encoding; GetIdentity reverses this
        // encoding, so both sides must stay in step.
        var repositoryId = DataCenterHelper.GenerateRepositoryId(repository);
        var encodedRepositoryId = DataCenterHelper.EncodeId(repositoryId);

        //We need to make one more call to the Bitbucket API to get the default branch for each repository because it is not included in the repository response
        var defaultBranchObject = await DataCenterOperator.GetDefaultBranch(DataCenterHelper.BuildOwnerFilter(repositoryId), repository.Slug, HttpClientRetryHandler, cancellationToken)
                                                ?? throw new BitbucketClientException("Internal error: default branch for repository returned is null!");
        var defaultBranch = defaultBranchObject.DisplayId;


        // CreatedOn, UpdatedOn and Size stay null because the Data Center repository response used
        // here carries no such values.
        repositoryList.Add(new BitbucketClientRepository
        {
          Id = encodedRepositoryId,
          Name = encodedName,
          Slug = repository.Slug,
          FullName = encodedFullName,
          Description = repository.Description,
          ParentWorkspace = null, // Data Center has no concept of workspace - the json body contains "project" and "user" for projects and user profiles respectively
          ParentBitbucketClientProject = new BitbucketClientProject()
          {
            Name = repository.Project.Name,
            Key = repository.Project.Key,
            Uuid = repository.Project.Id.ToString(),
            Type = repository.Project.Type
          },
          IsPrivate = !repository.Public,
          CreatedOn = null,
          UpdatedOn = null,
          DefaultBranch = defaultBranch,
          Size = null
        });
      }


      return new BitbucketClientPage
      {
        Repositories = repositoryList,
        IsLastPage = repositoriesPage.IsLastPage,
        NextCursor = repositoriesPage.NextCursor,
      };
    }

    /// <summary>
    /// Returns a single repository from Bitbucket DataCenter.
    /// </summary>
    /// <param name="ownerFilter">Repository Owner or Workspace filter eg. projects/{projectKey} or users/{userSlug}</param>
    /// <param name="repositorySlug">The repository slug</param>
    /// <returns><see cref="BitbucketClientRepository"/></returns>
    /// <exception cref="BitbucketClientException"></exception>
    public async Task<BitbucketClientRepository> GetRepository(string ownerFilter, string repositorySlug, CancellationToken cancellationToken = default)
    {
      var repository = await DataCenterOperator.GetRepositoryResponse(ownerFilter, repositorySlug, HttpClientRetryHandler, cancellationToken);
      var repositoryName = DataCenterHelper.GenerateRepositoryName(repository);
      var encodedName = DataCenterHelper.EncodeName(repositoryName);
      var repositoryFullName = DataCenterHelper.GenerateRepositoryFullName(repository);
      var encodedFullName = DataCenterHelper.EncodeFullName(repositoryFullName);
      var repositoryId = DataCenterHelper.GenerateRepositoryId(repository);
      var encodedRepositoryId = DataCenterHelper.EncodeId(repositoryId);

      //We need to make one more call to the Bitbucket DC API to get the default branch for each repository because it is not included in the repository response
      var defaultBranchObject = await DataCenterOperator.GetDefaultBranch(ownerFilter, repository.Slug, HttpClientRetryHandler, cancellationToken) ??
                                       throw new BitbucketClientException("Internal error: default branch for repository returned is null!");

      var defaultBranch = defaultBranchObject.DisplayId;

      return new BitbucketClientRepository
      {
        Id = encodedRepositoryId,
        Name = encodedName,
        Slug = repository.Slug,
        FullName = encodedFullName,
        Description = repository.Description,
        ParentWorkspace = null, // Data Center has no concept of workspace - the json body contains "project" and "user" for projects and user profiles respectively
        ParentBitbucketClientProject = new BitbucketClientProject()
        {
          Name = repository.Project.Name,
          Key = repository.Project.Key,
          Uuid = repository.Project.Id.ToString(),
          Type = repository.Project.Type
        },
        IsPrivate = !repository.Public,
        CreatedOn = null,
        UpdatedOn = null,
        DefaultBranch = defaultBranch,
        Size = null
      };
    }

    /// <summary>
    /// Returns a list of all projects from Bitbucket DataCenter.
    /// </summary>
    /// <returns>List of Bitbucket projects</returns>
    /// <exception cref="BitbucketClientException"></exception>
    public async Task<List<BitbucketClientProject>> GetProjects(CancellationToken cancellationToken = default)
    {
      var projectResponse = await DataCenterOperator.GetAllProjects(HttpClientRetryHandler, cancellationToken) ??
                                              throw new BitbucketClientException("Internal error: Bitbucket DataCenter projects returned are null!");

      var projects = new List<BitbucketClientProject>();

      // HasPubliclyVisibleRepos stays null because the project response gives no value for it.
      projects.AddRange(projectResponse.Select(project => new BitbucketClientProject
      {
        Name = project.Name,
        IsPrivate = !project.Public,
        Key = project.Key,
        HasPubliclyVisibleRepos = null,
        Uuid = project.Id.ToString(),
        Type = project.Type
      }));

      return projects;
    }

    /// <summary>
    /// Returns a list of all branches from the repository.
    /// Warning: Bitbucket pagination on the Data Center will have a variable limit of max branches per response, which might be more or less than the PageSize provided.
    /// </summary>
    /// <param name="ownerFilter"></param>
    /// <param name="repositorySlug"></param>
    /// <param name="search"></param>
    /// <param name="pagination">Leave null to loop through all pages</param>
    /// <returns></returns>
    public async Task<List<BitbucketClientBranch>> GetBranches(string ownerFilter, string repositorySlug, string? search = null, Pagination? pagination = null, CancellationToken cancellationToken = default)
    {
      var branchesFromApi = await GetAllBranches(ownerFilter, repositorySlug, search, pagination, cancellationToken);

      // Convert Bitbucket branches to our client representation
      return branchesFromApi.Select(branch => new BitbucketClientBranch
      {
        Name = branch.DisplayId,
        CommitSha = branch.LatestCommit
      }).ToList();
    }

    private async Task<List<BitbucketDataCenterBranch>> GetAllBranches(string ownerFilter, string? repositorySlug, string? search = null, Pagination? pagination = null, CancellationToken cancellationToken = default)
    {
      var branches = new List<BitbucketDataCenterBranch>();
      // The owner filter is normalised to end in a slash so the URL below joins "projects/KEY/"
      // and "repos" without doubling or dropping the separator; "projects/KEY" and "projects/KEY/"
      // both give the same URL.
      if (!ownerFilter.EndsWith('/'))
      {
        ownerFilter += "/";
      }

      // Required for pages fetch
      int startPage = 0;
      var baseUrl = $"rest/api/latest/{ownerFilter}repos/{repositorySlug}/branches";

      // Add filter parameter if search is not null
      var filterTextParam = string.IsNullOrWhiteSpace(search) ? "" : "&filterText=" + Uri.EscapeDataString(search);

      string queryParams;
      BitbucketDataCenterResponse<BitbucketDataCenterBranch> responseObject;
      do
      {
        //This is needed in case the user wants to provide his own PageSize or Page parameters or startPage
        queryParams = DataCenterHelper.GeneratePaginationQueryParam(pagination?.PageSize, pagination?.Page, startPage);

        responseObject =
          await BitbucketClientHelper.GetAsync<BitbucketDataCenterResponse<BitbucketDataCenterBranch>>(
            $"{baseUrl}?{queryParams}{filterTextParam}", HttpClientRetryHandler, cancellationToken);

        branches.AddRange(responseObject.Values);
        // A null NextStartPage becomes 0, which the loop condition treats as the stop signal.
        startPage = responseObject.NextStartPage ?? 0;

        //If the user decides to do the pagination manually
        // ReSharper disable once ExpressionIsAlwaysNull
      } while (pagination == null && // Loop while pagination is null
          (responseObject.IsLastPage == false && responseObject.Values.Count != 0) &&
          startPage != 0);

      return branches;
    }

    /// <summary>
    /// Takes the bitbucket datacenter repository ID and extracts the required params:
    /// Workspace owner filter and Repository slug(name)
    /// </summary>
    /// <param name="repositoryId"></param>
    /// <param name="decoded">Determines if the provided repositoryId is already decoded from base64</param>
    /// <returns></returns>
    public IBitbucketIdentity GetIdentity(string repositoryId, bool decoded = false)
    {
      var regex = BitbucketDataCenterIdPattern();
      // Ids handed out by the listing methods are base64 encoded, so they are decoded here unless
      // the caller says the value is already plain text.
      var decodedRepositoryId = decoded
          ? repositoryId : repositoryId.DecodeFromBase64();
      // The whole decoded id must match: "projects" or "users", then a key, then a slug, separated
      // by single slashes, for example "projects/ABC/my-repo". Anything else, including an empty
      // string, throws ArgumentException.
      var match = regex.Match(decodedRepositoryId);

      if (!match.Success)
        throw new ArgumentException($"Invalid Data Center repository ID format {decodedRepositoryId}");

      // Group 1 is kept as "projects" or "users" so the identity can rebuild the same owner filter
      // used in the REST paths.
      var projectsOrUsers = match.Groups[1].Value;
      // The key group allows '%', so a percent-escaped key is unescaped here; for example
      // "~jo%2Edoe" becomes "~jo.doe". The slug group has no '%' but is unescaped the same way.
      var key = Uri.UnescapeDataString(match.Groups[2].Value);
      var slug = Uri.UnescapeDataString(match.Groups[3].Value);

      return new BitbucketDataCenterIdentity(projectsOrUsers, key, slug);
    }

    /// <summary>
    /// Retrieves a download link for a specific repository.
    /// </summary>
    /// <param name="ownerFilter">The repository workspace/projects or users filter.</param>
    /// <param name="repositorySlug">The repository identifier.</param>
    /// <param name="reference">Branch name</param>
    /// <returns>The download URL for the repository.</returns>
    public string GetRepositoryDownloadLink(string ownerFilter, string repositorySlug, string reference, ArchiveType archiveType)
    {
      var format = GetDataCenterFormatString(archiveType);
      // The link is absolute, built from the client's base address; without a base address no link
      // can be made, so this throws before any other check.
      var repoUrl = HttpClientRetryHandler.BitbucketHttpClient.BaseAddress?.AbsoluteUri ?? throw new BitbucketClientException("Internal error: Need to initialize the bitbucket datacenter http client !");

      if (!ownerFilter.EndsWith('/'))
      {
        ownerFilter += "/";
      }
      // An empty or whitespace reference is rejected because the archive endpoint needs an
      // explicit "at" value here; the default branch is not filled in.
      if (!string.IsNullOrWhiteSpace(reference))
      {
        // The reference is escaped, so a branch name with '&', '#' or '+' stays one query value.
        return $"{repoUrl}rest/api/latest/{ownerFilter}repos/{repositorySlug}/archive?at={Uri.EscapeDataString(reference)}&format={format}";
      }
      else
      {
        throw new BitbucketClientException("No reference provided for download link !");
      }
    }

    /// <summary>
    /// Operator method to determine the format string for the archive based on <see cref="ArchiveType"/>.
    /// </summary>
    /// <param name="archiveType"></param>
    /// <returns></returns>
    /// <exception cref="NotSupportedException"></exception>
    private static string GetDataCenterFormatString(ArchiveType archiveType)
    {
      // Only Zip and TarGz map to a format string; every other ArchiveType throws
      // NotSupportedException.
      return archiveType switch
      {
        ArchiveType.Zip => "zip",
        ArchiveType.TarGz => "tgz",
        _ => throw new NotSupportedException($"Archive type {archiveType} not supported for BitbucketDataCenter")
      };
    }

    /// <summary>
    /// Commits changes to the specified file in Bitbucket DataCenter.
    /// </summary>
    /// <param name="ownerFilter">The Repository workspace/owner slug filter eg. projects/{projectKey}.</param>
    /// <param name="repositorySlug">The repository slug.</param>
    /// <param name="path">The file path.</param>
    /// <param name="branch">The branch name.</param>
    /// <param name="contentData">The form data containing the file content and commit details.</param>
    /// <exception cref="BitbucketClientException">Thrown when the commit operation is not successful</exception>

    public async Task UpdateFile(string ownerFilter, string repositorySlug, string path, string branch, MultipartFormDataContent contentData, CancellationToken cancellationToken = default)
    {
      // The URL is built from the raw httpClient with a slash added after the owner filter; an
      // owner filter that already ends in '/' therefore gives a double slash here, unlike the
      // methods that normalise it.
      var address = $"{httpClient.BaseAddress}rest/api/latest/{ownerFilter}/repos/{repositorySlug}/browse/{path}";

      using HttpResponseMessage response = await httpClient.PutAsync(address, contentData, cancellationToken);

      // 403 is checked first so a permission problem gets its own message; every other failure
      // status carries the status code and response body.
      if (response.StatusCode == HttpStatusCode.Forbidden)
      {
        throw new BitbucketClientException($"Permission denied: Unable to update file '{path}' in branch '{branch}'. Please check your access rights.");
      }

      if (!response.IsSuccessStatusCode)
      {
        // Read the response content for more detailed error information
        var errorContent = await response.Content.ReadAsStringAsync(cancellationToken);
        throw new BitbucketClientException($"Failed to update file: {path} in branch {branch}. {response.StatusCode}. {errorContent}");
      }
    }

    /// <summary>
    /// Get the latest commit for a specific file in the repository.
    /// </summary>
    /// <param name="ownerFilter">The Repository workspace/owner slug filter eg. projects/{projectKey}.</param>
    /// <param name="repositorySlug">The repository slug.</param>
    /// <param name="filePath">The path to the file.</param>
    /// <param name="branch">The branch to check.</param>
    /// <param name="cancellationToken"></param>
    /// <returns>The latest commit hash for the file</returns>
    /// <exception cref="BitbucketClientException">Thrown when an HTTP error occurs or the file is not found</exception>
    public async Task<string> GetLatestCommitForFile(string ownerFilter, string repositorySlug, string filePath, string branch, CancellationToken cancellationToken = default)
    {
      var commits = await DataCenterOperator.GetCommits(ownerFilter, repositorySlug, filePath, branch, HttpClientRetryHandler, cancellationToken);

      // The first entry is taken as the latest commit, which relies on the commits call returning
      // newest first.
      if (commits.Values.Count != 0)
      {
        return commits.Values.First().Id;
      }

      throw new BitbucketClientException("No commits found for the specified file.");
    }

    /// <summary>
    /// Gets all contents in repository by reference.
    /// </summary>
    /// <param name="ownerFilter">The repository owner filter.</param>
    /// <param name="repositorySlug">The repository slug.</param>
    /// <param name="path">The path (directory) in repository.</param>
    /// <param name="referenceName">The name of the reference (branch).</param>
    /// <returns>List containing the repository content.</returns>
    public async Task<List<BitbucketClientRepositoryContent>> GetAllContentsByRef(string ownerFilter, string repositorySlug, string path, string? referenceName = null, CancellationToken cancellationToken = default)
    {
      List<BitbucketClientRepositoryContent> contentList = new();

      // Any failure while listing or building items is passed to HandleContentLoadExceptions; if
      // that returns without throwing, the items built so far are returned, possibly an empty
      // list.
      try
      {
        var contentPaths = await DataCenterOperator.GetContent(ownerFilter, repositorySlug, path, HttpClientRetryHandler, referenceName, cancellationToken);

        foreach (var content in contentPaths)
        {
          // Each entry triggers its own branch-name, branch and commit lookups, so a directory of
          // N entries costs about 3N further requests in sequence.
          var contentItem = await BuildContentItem(ownerFilter, repositorySlug, referenceName, content, cancellationToken);
          contentList.Add(contentItem);
        }
      }
      catch (Exception ex)
      {
        DataCenterHelper.HandleContentLoadExceptions(ex, ownerFilter, repositorySlug, referenceName);
      }

      return contentList;
    }

    private async Task<BitbucketClientRepositoryContent> BuildContentItem(string ownerFilter, string repositorySlug, string? referenceName, BitbucketRepositoryContentPathChildren content, CancellationToken cancellationToken)
    {
      // Determine content type
      var isFile = content.Type.Contains("FILE");
      var objType = BitbucketObjectTypes.SubRepository;

      if (content.Type.Contains("DIRECTORY"))
        objType = BitbucketObjectTypes.Directory;
      else if (isFile)
        objType = BitbucketObjectTypes.File;

      // Build download URL and get file name
      var fileName = content.Path.Name;
      // The ref is always prefixed with refs/heads/, so a tag or commit id as referenceName would
      // give a branch path that does not exist.
      var atQueryParam = string.IsNullOrWhiteSpace(referenceName) ? "" : $"?at=refs/heads/{Uri.EscapeDataString(referenceName)}";

      var baseUrl = HttpClientRetryHandler.BitbucketHttpClient.BaseAddress ?? throw new BitbucketClientException("Data center base address of the http client is empty !!!");

      var contentLink = $"{baseUrl}rest/api/latest/{ownerFilter}/repos/{repositorySlug}/raw/{content.Path.ToStringFormat}{atQueryParam}";
      var branchNameFromRef = await GetBranchName(ownerFilter, repositorySlug, referenceName, cancellationToken);
      var branchInfo = await GetBranchInfo(ownerFilter, repositorySlug, branchNameFromRef, referenceName, cancellationToken);

      // Every item gets the commit time and hash of the branch head, not of the entry's own last
      // change.
      var commitInfo = await DataCenterOperator.GetCommit(ownerFilter, repositorySlug, branchInfo.LatestCommit, HttpClientRetryHandler, cancellationToken);

      return new BitbucketClientRepositoryContent
      {
        Name = fileName,
        Hash = branchInfo.LatestCommit,
        Path = content.Path.ToStringFormat,
        ObjType = objType,
        Size = content.Size ?? 0,
        ContentLink = contentLink,
        CreatedAt = commitInfo.CommitterTimestamp
      };
    }

    private async Task<string> GetBranchName(string ownerFilter, string repositorySlug, string? referenceName, CancellationToken cancellationToken)
    {
      // An explicit reference wins; only a blank one falls back to the default branch lookup.
      if (!string.IsNullOrWhiteSpace(referenceName))
        return referenceName;

      //We need to make one more call to the Bitbucket DC API to get the default branch for each repository because it is not included in the repository response
      var defaultBranchObject = await DataCenterOperator.GetDefaultBranch(ownerFilter, repositorySlug, HttpClientRetryHandler, cancellationToken);
      return defaultBranchObject.DisplayId;
    }

    private async Task<BitbucketDataCenterBranch> GetBranchInfo(string ownerFilter, string repositorySlug, string branchName, string? referenceName, CancellationToken cancellationToken)
    {
      try
      {
        return await DataCenterOperator.GetBranch(ownerFilter, repositorySlug, branchName, HttpClientRetryHandler, cancellationToken);
      }
      catch (Exception)
      {
        var isDefaultBranch = string.IsNullOrWhiteSpace(referenceName);
        var branchType = isDefaultBranch ? "Default branch" : "Branch";
        throw new BitbucketClientException($"{branchType} {branchName} not found in repository: {ownerFilter}/{repositorySlug}!");
      }
    }

    /// <summary>
    /// Gets all files in the repository with their download links and sizes.
    /// </summary>
    /// <param name="ownerFilter">The repository owner filter.</param>
    /// <param name="repositorySlug">The repository slug.</param>
    /// <param name="referenceName">The reference (branch) name.</param>
    /// <returns>List of file information objects.</returns>
    public async Task<List<BitbucketClientRepositoryContent>> GetAllFilesAndInfo(string ownerFilter, string repositorySlug, string? referenceName, CancellationToken cancellationToken = default)
    {
      List<BitbucketClientRepositoryContent> fileDownloadLinks = new List<BitbucketClientRepositoryContent>();

      try
      {
        var directoryWalk = await DataCenterOperator.GetFiles(
          ownerFilter,
          repositorySlug,
          HttpClientRetryHandler,
          referenceName,
          cancellationToken);

        foreach (var file in directoryWalk)
        {
          var downloadUrl = $"{HttpClientRetryHandler.BitbucketHttpClient.BaseAddress}rest/api/latest/{ownerFilter}/repos/{repositorySlug}/raw/{file}" + (string.IsNullOrWhiteSpace(referenceName) ? "" : $"?at=refs/heads/{Uri.EscapeDataString(referenceName)}");
          // Each file needs its own size request, so a repository of N files makes N + 1 calls in
          // sequence.
          var fileSize = await DataCenterOperator.GetFileSize(file, ownerFilter, repositorySlug, HttpClientRetryHandler, referenceName, cancellationToken);

          fileDownloadLinks.Add(new BitbucketClientRepositoryContent
          {
            Name = Path.GetFileName(file),
            Path = Path.GetDirectoryName(file) ?? "",
            ContentLink = downloadUrl,
            Size = fileSize,
            Hash = "",
            CreatedAt = DateTime.UtcNow,
            ObjType = BitbucketObjectTypes.File
          });
        }
      }
      catch (Exception ex)
      {
        // Errors are sorted by matching text in the message, so a change to that wording moves
        // them to the rethrow below.
        if (ex.Message.Contains("You may not have access"))
        {
          throw new BitbucketClientException($"You may not have access to this repository: {ownerFilter}/{repositorySlug}, or it no longer exists in this workspace!");
        }

        if (ex.Message.Contains("Resource not found"))
        {
          throw new BitbucketClientException($"Invalid reference provided: {referenceName} for repository: {ownerFilter}/{repositorySlug} !");
        }
        throw;
      }
      return fileDownloadLinks;
    }
  }
}
