/*
 * Lists, filters and rechecks SVN repositories by sending WebDAV PROPFIND requests through the SVN
 * client and parsing the multi-status XML replies into SvnFile entries. An entry with a Size is a
 * file and one without is a directory. Directories become repositories, and a repository is empty
 * when its listing holds no file. The root path "/" is kept as a repository only when files are
 * present. GetValidatedScannedRepositories rechecks previously scanned repositories, marking them
 * shown and dropping inaccessible ones from the returned prioritized list.
 */
using Microsoft.Extensions.Logging;
using Mddso.Common.Helpers;
using Mddso.Common.Models.Pagination;
using Jalridex.Mddso.SourceCode.Clients.Svn;
using Jalridex.Mddso.SourceCode.Models.Svn;
using System.Xml.Linq;

namespace Jalridex.Mddso.SourceCode.Helpers.Svn;

public sealed class SvnPaginationHelper : ISvnPaginationHelper
{
    private readonly ISvnClient _svnClient;
    private readonly ILogger<SvnPaginationHelper> _logger;

    public SvnPaginationHelper(ISvnClient svnClient, ILogger<SvnPaginationHelper> logger)
    {
        _svnClient = svnClient;
        _logger = logger;
    }

    /// <summary>
    /// Sends one emptiness PROPFIND per directory, so cost grows with the directory count. Any
    /// failure is logged and rethrown, and the repositories built so far are lost.
    /// </summary>
    public async Task<List<SvnRepository>> GetRepositories(List<SvnFile> repositoryFiles,
        string connectionName, SvnCredentialsMessage credentials, CancellationToken cancellationToken = default)
    {
        try
        {
            var repositories = new List<SvnRepository>();

            foreach (var repoFile in repositoryFiles.Where(f => !f.Size.HasValue)) // Only directories
            {
                var isRepoEmpty = await CheckIfRepositoryIsEmpty(credentials, repoFile.Path, cancellationToken);
                repositories.Add(new SvnRepository
                {
                    Id = MetadataHelper.GenerateRepositoryId(connectionName, repoFile.Path),
                    Name = repoFile.Name,
                    CreatedAt = repoFile.CreatedAt,
                    LastActivityAt = repoFile.LastModified,
                    EmptyRepo = isRepoEmpty,
                    IsSpecialRootRepository = repoFile.Path == "/" && repositoryFiles.Any(file => file.Size.HasValue)
                });
            }

            // Drops the root entry unless it was marked special. The root's Name is "/" because
            // ExtractFileName returns "/" for a path with no segments.
            repositories.RemoveAll(repo => repo.Name == "/" && !repo.IsSpecialRootRepository);
            return repositories;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "An error occurred while getting SVN repositories for connection: {ConnectionName}. Exception details: {ExceptionDetails}", connectionName, ex.Message);
            throw;
        }
    }

    /// <summary>
    /// Matches a case-insensitive substring of Name. A null or empty search returns the same list
    /// instance, not a copy.
    /// </summary>
    public List<SvnRepository> GetSearchRepositories(List<SvnRepository> allRepositories, string search)
    {
        if (!string.IsNullOrEmpty(search))
        {
            return allRepositories.Where(repo => repo.Name.Contains(search, StringComparison.OrdinalIgnoreCase)).ToList();
        }

        return allRepositories;
    }

    public async Task<ValidationResult<SvnRepository>> GetValidatedScannedRepositories(
        List<PrioritizedRepositories> prioritizedRepositories,
        ushort requestedNumberOfItems,
        SvnCredentialsMessage credentials,
        string connectionName,
        CancellationToken cancellationToken)
    {
        var svnRepositories = new List<SvnRepository>();
        // The copy holds the same objects, so removals here leave the caller's list intact, while
        // the WasShown flag set below is visible through both lists.
        var validatedPrioritizedRepositories = new List<PrioritizedRepositories>(prioritizedRepositories);
        foreach (var repo in prioritizedRepositories)
        {
            // Repositories already shown are skipped and don't count toward
            // requestedNumberOfItems.
            if (!repo.WasShown)
            {
                try
                {
                    string repoPath = repo.RepositoryId;
                    string repositoryName = repo.RepositoryName ?? string.Empty;
                    // The PROPFIND targets RepositoryName, while the generated id and the
                    // emptiness check use RepositoryId.
                    var response = await _svnClient.SendPropFindRequest(credentials, repositoryName, cancellationToken);
                    // For a non-blank name, the entry for the requested path itself is skipped
                    // during parsing, so file is the first child entry. A directory with no
                    // children gives null, and the repository is dropped.
                    var file = ParseSvnFilesFromMultiStatusResponse(response, repositoryName, true)
                        .FirstOrDefault();
                    // The root qualifies only when its first listed child is a file; a root whose
                    // first entry is a directory is dropped.
                    var isSpecialRootDirectory = repositoryName == "/" && file?.Size.HasValue == true;
                    if (file == null || (repositoryName == "/" && !isSpecialRootDirectory))
                    {
                        validatedPrioritizedRepositories.Remove(repo);
                        continue;
                    }
                    var repoIsEmpty = await CheckIfRepositoryIsEmpty(credentials, repoPath, cancellationToken);
                    
                    var svnRepo = new SvnRepository()
                    {
                        Id = MetadataHelper.GenerateRepositoryId(connectionName, repoPath),
                        Name = repositoryName,
                        CreatedAt = file.CreatedAt,
                        LastActivityAt = file.LastModified,
                        EmptyRepo = repoIsEmpty,
                        IsSpecialRootRepository = isSpecialRootDirectory
                    };
                    svnRepositories.Add(svnRepo);
                    repo.WasShown = true;
                    requestedNumberOfItems--;
                }
                catch (Exception e)
                {
                    // Any failure, including a failed emptiness check, removes the repository from
                    // the returned list and moves on instead of aborting the loop.
                    _logger.LogWarning(e,
                        "Previously scanned repository with id {RepositoryId} is not accessible with the current connection credentials. Skipping.",
                        repo.RepositoryId);
                    validatedPrioritizedRepositories.Remove(repo);
                }

                // Only successful repositories decrement the count, so the loop ends once the
                // requested number has been produced.
                if (requestedNumberOfItems == 0)
                {
                    break;
                }
            }
        }

        return new ValidationResult<SvnRepository>()
        {
            Repositories = svnRepositories,
            PrioritizedRepositories = validatedPrioritizedRepositories
        };
    }

    /// <summary>
    /// Parses a multi-status XML response (as returned by a WebDAV PROPFIND request) and extracts SVN file information.
    /// </summary>  
    /// <param name="xmlContent">The XML string of the multi-status response.</param>
    /// <param name="requestedPath">The requested path to filter.</param>
    /// <param name="exitAtFirstFileFound">If true, exit at first file found</param>
    /// <returns>A list of SvnFile objects representing file metadata.</returns>
    public List<SvnFile> ParseSvnFilesFromMultiStatusResponse(
        string xmlContent,
        string requestedPath,
        bool exitAtFirstFileFound = false)
    {
        var doc = XDocument.Parse(xmlContent);

        // Uses the namespaces the reply binds to the prefixes D and lp2, and falls back to the
        // standard DAV: and Subversion namespaces when the root binds neither prefix.
        XNamespace davNamespace = doc.Root?.GetNamespaceOfPrefix("D") ?? "DAV:";
        XNamespace svnNamespace = doc.Root?.GetNamespaceOfPrefix("lp2") ?? "http://subversion.tigris.org/xmlns/dav/";

        var files = new List<SvnFile>();

        foreach (var response in doc.Descendants(davNamespace + "response"))
        {
            var svnFile = ParseResponseElement(response, davNamespace, svnNamespace, requestedPath);
            if (svnFile != null)
            {
                files.Add(svnFile);

                // Parsing stops only at the first file. Directories listed before it are already
                // added, so the result can hold several directories followed by one file.
                if (exitAtFirstFileFound)
                {
                    if (svnFile.Size.HasValue)
                    {
                        break;
                    }
                }
            }
        }

        return files;
    }
    
    private async Task<bool> CheckIfRepositoryIsEmpty(SvnCredentialsMessage credentials, string path = "",
        CancellationToken cancellationToken = default)
    {
        // Slashes are trimmed at both ends, so "/trunk/" becomes "trunk", and null becomes empty.
        var relativePath = path?.Trim('/') ?? string.Empty;
        try
        {
            // Send PROPFIND request to get metadata about the repository
            var response = await _svnClient.SendPropFindRequest(credentials, relativePath, cancellationToken);

            // Parse the multi-status XML response into a list of SVN file metadata
            var files = ParseSvnFilesFromMultiStatusResponse(response, relativePath, true);

            // Return true if no files are found, otherwise false
            return !files.Any(file => file.Size.HasValue);
        }
        catch (Exception e)
        {
            _logger.LogError(e, "An error occurred while checking if SVN repository is empty at path: {Path}. Exception details: {ExceptionDetails}", relativePath, e.Message);
            throw;
        }
    }
    
    private static SvnFile? ParseResponseElement(
        XElement response,
        XNamespace davNamespace,
        XNamespace svnNamespace,
        string requestedPath)
    {
        // Entries that DavElementProperties cannot parse are dropped.
        var davProperties = DavElementProperties.Parse(response, davNamespace, svnNamespace);
        if (davProperties == null)
        {
            return null;
        }

        var relativePath = BuildRelativePath(davProperties.BaselineRelativePath);

        if (ShouldSkipElement(relativePath, requestedPath))
        {
            return null;
        }

        var name = ExtractFileName(relativePath);
        var size = ParseFileSize(davProperties);

        return new SvnFile
        {
            Name = name,
            Path = relativePath,
            Size = size,
            CreatedAt = DateTimeParserHelper.TryParseUtcDate(davProperties.CreatedAt),
            LastModified = DateTimeParserHelper.TryParseUtcDate(davProperties.LastModified)
        };
    }

    /// <summary>
    /// Produces exactly one leading slash: "trunk/a" and "//trunk/a" both become "/trunk/a", and an
    /// empty path becomes "/".
    /// </summary>
    private static string BuildRelativePath(string baselineRelativePath)
    {
        return $"/{baselineRelativePath.TrimStart('/')}";
    }

    /// <summary>
    /// The requested path itself is skipped so only its children remain. A blank requestedPath
    /// skips nothing.
    /// </summary>
    private static bool ShouldSkipElement(string relativePath, string requestedPath)
    {
        return !string.IsNullOrWhiteSpace(requestedPath) && IsSamePath(relativePath, requestedPath);
    }

    /// <summary>
    /// Takes the last non-empty segment, so "/trunk/src/" gives "src"; a path with no segments
    /// gives "/".
    /// </summary>
    private static string ExtractFileName(string relativePath)
    {
        var parts = relativePath.Split('/', StringSplitOptions.RemoveEmptyEntries);
        var name = parts.Length > 0 ? parts[^1] : "/";
        return string.IsNullOrWhiteSpace(name) ? "/" : name;
    }

    /// <summary>
    /// Returns null for directories and for a missing or non-numeric content length. This makes
    /// Size.HasValue the file test used throughout this class.
    /// </summary>
    private static long? ParseFileSize(DavElementProperties davProperties)
    {
        if (davProperties.IsDirectory || string.IsNullOrWhiteSpace(davProperties.ContentLength))
        {
            return null;
        }

        return long.TryParse(davProperties.ContentLength, out var parsedSize) ? parsedSize : null;
    }
    
    /// <summary>
    /// Ignores leading and trailing slashes and letter case, so "/Trunk/" matches "trunk" and "/"
    /// matches "".
    /// </summary>
    private static bool IsSamePath(string p1, string p2)
    {
        // Helper function to compare paths.
        return p1.Trim('/').Equals(p2.Trim('/'), StringComparison.OrdinalIgnoreCase);
    }
}
