/*
 * Walks a GitHub repository branch from a starting directory and turns each file it finds into an
 * ObjectDiscoveryFinishedEvent for the given scan. GetFilesRecursively lists one directory per API
 * call and recurses into subdirectories. It hands each file entry to CreateObjectData, which
 * builds the object metadata, picks a REST download endpoint through
 * GitHubDiscoveryDownloadUriResolver and stamps the tenant from the injected provider.
 */
using Microsoft.Extensions.Logging;
using Mddso.Common.Events.Discovery;
using Mddso.Common.Models;
using Octokit;
using jalridex.mdcs.common;
using jalridex.mdss.eventbus.common;
using Jalridex.Mddso.SourceCode.Models.GitHub;

namespace Jalridex.Mddso.SourceCode.Helpers.GitHub;
public sealed class GitHubDiscoveryHelper : IGitHubDiscoveryHelper
{
    private readonly ILogger<GitHubDiscoveryHelper> _logger;
    private readonly IEventBusTenantProvider _tenantProvider;

    public GitHubDiscoveryHelper(ILogger<GitHubDiscoveryHelper> logger, IEventBusTenantProvider tenantProvider)
    {
        _logger = logger;
        _tenantProvider = tenantProvider;
    }

    /// <summary>
    /// Traversal is depth-first: a subdirectory's files are inserted where that directory appears
    /// in the listing, so the result is one flat list in traversal order. An API error or an
    /// unexpected entry at any depth propagates out and discards every event gathered so far.
    /// </summary>
    public async Task<List<ObjectDiscoveryFinishedEvent>> GetFilesRecursively(GitHubDirectoryDetails rootDirectory, IGitHubClient gitHubClient, string scanMessageId)
    {
        var allFilesWithContents = new List<ObjectDiscoveryFinishedEvent>();
        _logger.LogInformation("Starting to process directory: {Path} in repository ID: {RepoId}", rootDirectory.Path, rootDirectory.RepositoryId);

        // An empty or whitespace Path selects the overload without a path, which lists the
        // repository root at the branch.
        var contents = rootDirectory.Path.IsNullOrWhiteSpace()
                        ? await gitHubClient.Repository.Content.GetAllContentsByRef(rootDirectory.RepositoryId, rootDirectory.Branch)
                        : await gitHubClient.Repository.Content.GetAllContentsByRef(rootDirectory.RepositoryId, rootDirectory.Path, rootDirectory.Branch);

        foreach (var content in contents)
        {
            // An entry without a path aborts the whole scan rather than being skipped.
            var repoContentPath = content.Path ?? throw new ArgumentException("Unexpected empty path");
            switch (content.Type.Value)
            {
                case ContentType.Dir:                    
                    // The with copy keeps RepositoryId and Branch and replaces only Path, so each
                    // recursive call lists the child directory on the same branch.
                    var subDirFiles = await GetFilesRecursively(rootDirectory with { Path = repoContentPath }, gitHubClient, scanMessageId);
                    allFilesWithContents.AddRange(subDirFiles);
                    break;
                case ContentType.File:
                    allFilesWithContents.Add(CreateObjectData(rootDirectory, scanMessageId, content, repoContentPath));
                    break;
                // Symlinks and submodules produce no events, and their targets are not followed.
                case ContentType.Symlink:
                    break;
                case ContentType.Submodule:
                    break;
                default:
                    throw new ArgumentOutOfRangeException("Unknown type: " + content.Type.Value);
            }            
        }

        return allFilesWithContents;
    }

    private ObjectDiscoveryFinishedEvent CreateObjectData(GitHubDirectoryDetails directoryDetails, string scanMessageId, RepositoryContent content, string path)
    {
        // Hash is the blob SHA from the listing. ObjectStorageMetadata is JSON holding the path
        // and repository ID, or an empty string if serialization returns null. Created is fixed at
        // DateTime.MinValue in UTC, while LastModified is the time of discovery, not a commit
        // time.
        var info = new ObjectInformation
        {
            ScanId = scanMessageId,
            Name = content.Name,
            Path = path,
            Hash = content.Sha,
            Size = content.Size,
            ObjectStorageMetadata = (jalridex.mdcs.common.JsonParser<GitHubSdkObjectStorageMetadata>.Serialize(new GitHubSdkObjectStorageMetadata
            {
                Path = content.Path ?? string.Empty,
                RepositoryId = directoryDetails.RepositoryId,
            })) ?? string.Empty,
            Created = DateTime.SpecifyKind(DateTime.MinValue, DateTimeKind.Utc),
            LastModified = DateTime.UtcNow
        };
        // DownloadUrl is used when it is non-blank, otherwise the Contents API Url. If both are
        // blank, Resolve throws ArgumentException, which ends the whole traversal.
        var downloadResolution = GitHubDiscoveryDownloadUriResolver.Resolve(
            content.DownloadUrl,
            content.Url,
            path);
        if (downloadResolution.Source == GitHubFileDownloadUriResolutionSource.ContentsApiResourceUrl)
        {
            _logger.LogWarning(
                "GitHub repository content has no DownloadUrl; using Contents API Url as REST download endpoint (path: {Path}, name: {Name}).",
                path,
                content.Name);
        }

        // Length repeats the size reported by the listing, so the download step sees the same size
        // as ObjectInformation.
        var downloadInformation = new RestDownloadObjectInformation
        {
            Length = content.Size,
            Protocol = jalridex.mdcs.common.DownloadProtocol.REST,
            DownloadEndpoint = downloadResolution.Uri
        };

        var finishedEvent = new ObjectDiscoveryFinishedEvent
        {
            TenantId = _tenantProvider.TenantId,
            ScanId = scanMessageId,
            ObjectInformation = info,
            DownloadObjectInformation = downloadInformation,
            ObjectDiscoveryType = ObjectDiscoveryType.FILE,
        };
        return finishedEvent;
    }
}
