/*
 * Lists the files under an SVN path for a scan. It checks the storage message, the credentials and
 * the SVN-specific data, lists the path through ISvnHandler and walks into subdirectories. Then,
 * in parallel, it downloads each file once to hash it and emits an ObjectDiscoveryFinishedEvent
 * that says where and how to download the file again. Throughout, an entry with a null Size counts
 * as a directory. One set of Basic authentication headers, built from the credentials, serves both
 * the hash downloads and the download information in each event.
 */
using System.Collections.Concurrent;
using System.Net.Http.Headers;
using System.Text;
using Microsoft.Extensions.Logging;
using Mddso.Common.Data.Projections;
using Mddso.Common.Events;
using Mddso.Common.Events.Discovery;
using Mddso.Common.Events.Interfaces;
using Mddso.Common.Helpers;
using Mddso.Common.Models;
using Mddso.Common.Services.Interfaces;
using jalridex.mdss.eventbus.common;
using Jalridex.Mddso.SourceCode.Models;
using Jalridex.Mddso.SourceCode.Exceptions;
using Jalridex.Mddso.SourceCode.Handlers.Svn.Interfaces;
using Jalridex.Mddso.SourceCode.Models.Svn;
using jalridex.mdcs.common;
using System.Text.Json;

namespace Jalridex.Mddso.SourceCode.Services.Discovery;

internal sealed class SvnRegularDiscovery : IDiscovery
{
    private ILogger<SvnRegularDiscovery> _logger;
    private ISvnHandler _svnHandler;
    private IObjectDownloader _objectDownloader;
    private readonly IFileHashHelper _hashHelper;
    private readonly IEventBusTenantProvider _tenantProvider;

    public SvnRegularDiscovery(
        ILogger<SvnRegularDiscovery> logger,
        ISvnHandler svnHandler,
        IObjectDownloader objectDownloader,
        IFileHashHelper hashHelper,
        IEventBusTenantProvider tenantProvider
    )
    {
        _logger = logger;
        _svnHandler = svnHandler;
        _objectDownloader = objectDownloader;
        _hashHelper = hashHelper;
        _tenantProvider = tenantProvider;
    }

    /// <summary>
    /// Throws DiscoveryException when the storage message, the credentials or the discovery data
    /// are not the expected SVN types. Otherwise it returns Success with one event per file found
    /// by the recursive walk, in whatever order the parallel loop adds them.
    /// </summary>
    public async Task<DiscoveryRequestFinishedInformation> StartDiscovery(DiscoveryData discoveryData, ScanCompositeProjectionSql scanComposite, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        if (discoveryData.StorageMessage is not SourceCodeDiscoveryStorageMessage<SvnCredentialsMessage> svnStorageMessage)
        {
            throw new DiscoveryException($"Invalid storage message type: Expected SvnDiscoveryStorageMessage but got {discoveryData.StorageMessage.GetType()}");
        }

        // Only basic-auth credentials are accepted. Any other credentials subtype becomes null
        // through the as cast and is rejected below.
        var credentials = svnStorageMessage.Credentials as SvnBasicAuthCredentialsMessage;
        if (credentials == null)
        {
            throw new DiscoveryException("SVN credentials are missing or invalid.");
        }
        // Domain is the base that each file path is appended to when its download URL is built.
        var domain = credentials.Domain;
        var svnDiscoveryData = discoveryData.StorageSpecificDiscoveryData as SvnDiscoveryData;
        if (svnDiscoveryData == null)
        {
            throw new DiscoveryException($"Invalid discovery data type: Expected SvnDiscoveryData but got {discoveryData.StorageSpecificDiscoveryData.GetType()}");
        }
        var combinedPath = svnDiscoveryData.FullPhysicalPath;
        var svnFiles = await _svnHandler.EnumerateRepositoryContent(credentials, combinedPath, cancellationToken);

        // When the path is null, blank or only slashes, entries with a null Size are removed here.
        // The recursive walk below therefore gets only the sized entries from the root listing.
        if (string.IsNullOrWhiteSpace(combinedPath) || combinedPath.Trim('/') == "")
        {
            svnFiles = svnFiles.Where(f => f.Size != null).ToList();
        }

        // An empty listing only logs a warning. Discovery still finishes with Success and no
        // objects.
        if (svnFiles.Count == 0)
        {
            _logger.LogWarning("SVN repository {RepositoryName} is empty, no files found.", svnStorageMessage.Name);
        }

        // Recursively fetch all files from SVN repository including nested directories
        var allSvnFiles = await FetchSvnFilesRecursively(credentials, svnFiles, cancellationToken);

        // Build authorization headers for downloading operations
        var credentialsString = $"{credentials.Username}:{credentials.Password}";
        // The username and password are joined with a colon and Base64 encoded from ASCII bytes,
        // following the HTTP Basic scheme. The same dictionary instance goes into every event and
        // every hash download.
        var authorizationHeaderValue = Convert.ToBase64String(Encoding.ASCII.GetBytes(credentialsString));
        var authorizationHeaders = new Dictionary<string, string>
        {
            { "Authorization", "Basic " + authorizationHeaderValue }
        };

        // A concurrent collection is used because the parallel loop body adds events from several
        // threads at once.
        var discoveredObjects = new ConcurrentBag<ObjectDiscoveryFinishedEvent>();

        await Parallel.ForEachAsync(allSvnFiles, cancellationToken, async (file, ct) =>
        {
            // A missing size is recorded as 0 in both the object information and the download
            // length.
            var fullFileSize = file.Size ?? 0;
            var fileFullName = Path.GetFileName(file.Path);
            // For /trunk/src/a.txt this gives the name a.txt and the directory /trunk/src on a
            // platform with '/' separators. GetDirectoryName returns null for a root or null path,
            // which selects the fallback.
            var fileFullPath = Path.GetDirectoryName(file.Path) ?? Path.PathSeparator.ToString();

            if (file.Size == null)
            {
                _logger.LogWarning("Size not available for file: {FilePath}", file.Path);
            }

            var downloadUrl = $"{domain.TrimEnd('/')}/{file.Path.TrimStart('/')}";
            // Each file is fully downloaded here to compute its hash. A failed download returns an
            // empty string, which is stored as the Hash.
            var fileChecksum = await GetObjectHash(authorizationHeaders, fileFullName, downloadUrl, cancellationToken);

            discoveredObjects.Add(new ObjectDiscoveryFinishedEvent
            {
                TenantId = _tenantProvider.TenantId,
                ScanId = discoveryData.ScanMessage.Id,
                ObjectInformation = new ObjectInformation
                {
                    ScanId = discoveryData.ScanMessage.Id,
                    Name = fileFullName,
                    Path = fileFullPath,
                    Hash = fileChecksum,
                    Size = fullFileSize,
                    Created = file.CreatedAt ?? DateTime.UtcNow,
                    LastModified = file.LastModified ?? DateTime.UtcNow,
                    ObjectStorageMetadata = JsonSerializer.Serialize(file)
                },
                ObjectDiscoveryType = ObjectDiscoveryType.FILE,
                DownloadObjectInformation = new RestDownloadObjectInformation
                {
                    Length = fullFileSize,
                    Protocol = DownloadProtocol.REST,
                    Headers = authorizationHeaders,
                    DownloadEndpoint = new Uri(downloadUrl)
                },
            });
        });

        return new DiscoveryRequestFinishedInformation(DiscoveryRequestFinishedState.Success)
        {
            DiscoveredObjects = discoveredObjects.ToList()
        };
    }

    /// <summary>
    /// Calculates the hash of a file by downloading it from the given URL.
    /// </summary>
    /// <param name="authorizationHeaders">Headers used for the download</param>
    /// <param name="fileName">File name for logging</param>
    /// <param name="downloadUrl">URL to download the file from</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>File hash, or an empty string if the download failed</returns>
    private async Task<string> GetObjectHash(IDictionary<string, string> authorizationHeaders, string fileName, string downloadUrl, CancellationToken cancellationToken)
    {
        // Any exception from the download, the content read or the hashing is caught below, logged
        // and turned into an empty hash. This includes the InvalidOperationException thrown for an
        // unexpected result type.
        try
        {
            // The no-size request sends Length 0. The using declaration disposes the result when
            // the method exits, which is after hashing has read the stream.
            using var result = await _objectDownloader.DownloadObjectAsync(new RestNoSizeDownloadObjectInformation
            {
                Length = 0,
                Protocol = DownloadProtocol.REST,
                Headers = authorizationHeaders,
                FileName = fileName,
                DownloadEndpoint = new Uri(downloadUrl)
            }, cancellationToken);

            // Pattern matching to check the type of the result
            switch (result)
            {
                case StreamDownloadResult streamDownloadResult:
                    // Compute hash for stream
                    var stream = await streamDownloadResult.Response.Content.ReadAsStreamAsync(cancellationToken);
                    if (stream == null)
                    {
                        _logger.LogError("Failed to download file from URL: {DownloadUrl}", downloadUrl);
                        return string.Empty;
                    }
                    // The XXH128 digest of the response content becomes the object's Hash value.
                    return await _hashHelper.ComputeHashForStream(stream, HashingAlgorithm.Xxh128, cancellationToken);

                default:
                    throw new InvalidOperationException(
                        $"Unexpected download result type ({result.GetType().Name}) for URL: {downloadUrl}");
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to download SVN object {FileName}", fileName);
            return string.Empty;
        }
    }

    /// <summary>
    /// Walks depth-first. Entries with a size are kept as files. Each entry without one is listed
    /// by its Path and walked the same way, so the result holds only files, with a directory's
    /// files in the directory's place. For example, [a (directory holding c.txt), b.txt] becomes
    /// [c.txt, b.txt]. Listings are awaited one at a time, and empty directories add nothing.
    /// </summary>
    private async Task<List<SvnFile>> FetchSvnFilesRecursively(
        SvnCredentialsMessage credentials,
        IEnumerable<SvnFile> currentLevelFiles,
        CancellationToken cancellationToken)
    {
        var allFiles = new List<SvnFile>();

        foreach (var file in currentLevelFiles)
        {
            if (file.Size == null)
            {
                // This is a directory - recursively fetch its contents
                var directoryContents = await _svnHandler.EnumerateRepositoryContent(credentials, file.Path, cancellationToken);

                if (directoryContents.Count > 0)
                {
                    var recursiveFiles = await FetchSvnFilesRecursively(credentials, directoryContents, cancellationToken);
                    allFiles.AddRange(recursiveFiles);
                }
            }
            else
            {
                // This is a file - add it to the list
                allFiles.Add(file);
            }
        }

        return allFiles;
    }
}
