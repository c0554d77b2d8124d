/*
 * A MediatR command downloads a Zip or gzip-compressed tar archive and unpacks it into a fresh
 * temporary folder. It turns every extracted file into an ObjectDiscoveryFinishedEvent carrying
 * its archive-relative path, size, timestamps and XXH128 hash. Every event reuses the archive's
 * own download information, so the path stored in ObjectStorageMetadata is what tells the files
 * apart within one download. The file also holds the stream hasher the handler uses and the HTTP
 * downloader that starts the download with the supplied headers. Builders for REST download
 * information that set the headers and endpoint complete it.
 */
using System.Formats.Tar;
using System.IO.Compression;
using System.Text.Json;
using jalridex.mdcs.common;
using jalridex.mdss.eventbus.common;
using Mddso.Common.Events.Discovery;
using Mddso.Common.Helpers;
using Mddso.Common.Services.Interfaces;
using MediatR;
using Microsoft.Extensions.Logging;

namespace Mddso.Common.Mediator.DiscoverArchive
{
    public class DiscoverArchiveCommandRequest : IRequest<DiscoverArchiveCommandResponse>
    {
        public ArchiveType ArchiveType { get; init; }
        public string ScanId { get; init; } = string.Empty;
        public required DownloadObjectInformation DownloadInformation { get; init; }
        public required DiscoveryData DiscoveryData { get; init; }
    }

    public class DiscoverArchiveCommandResponse : HandlerResponse
    {
        public List<ObjectDiscoveryFinishedEvent> DiscoveredFiles { get; init; } = [];
    }

    /// <summary>
    /// Downloads a repository archive and discovers each file in it as one object, which the
    /// scanner finds by its path inside the archive.
    /// </summary>
    public class DiscoverArchiveCommandHandler(
        IObjectDownloader objectDownloader,
        IFileHashHelper fileHashHelper,
        IEventBusTenantProvider tenantProvider,
        ILogger<DiscoverArchiveCommandHandler> logger) : IRequestHandler<DiscoverArchiveCommandRequest, DiscoverArchiveCommandResponse>
    {
        public async Task<DiscoverArchiveCommandResponse> Handle(DiscoverArchiveCommandRequest request, CancellationToken cancellationToken)
        {
            // Each call gets a unique folder, so concurrent requests never share one; the finally
            // block removes it on every path.
            var folder = Directory.CreateTempSubdirectory("archive-").FullName;
            try
            {
                // The response and its stream are disposed as soon as extraction ends, before any
                // file is hashed.
                using (var download = await objectDownloader.DownloadObjectAsync(request.DownloadInformation, cancellationToken))
                await using (var archive = await download.Response.Content.ReadAsStreamAsync(cancellationToken))
                {
                    if (request.ArchiveType == ArchiveType.Zip)
                    {
                        // The whole archive is held in memory before extraction, since reading a
                        // zip needs seeking to its central directory at the end.
                        await using var buffer = new MemoryStream();
                        await archive.CopyToAsync(buffer, cancellationToken);
                        // Overwriting is off, so an entry that would replace an existing file
                        // throws IOException, and a corrupt archive throws InvalidDataException;
                        // both are caught below.
                        ZipFile.ExtractToDirectory(buffer, folder);
                    }
                    else
                    {
                        // Every non-Zip type is treated as tar.gz: it is decompressed on the fly
                        // and extracted without overwriting files.
                        await using var tar = new GZipStream(archive, CompressionMode.Decompress);
                        await TarFile.ExtractToDirectoryAsync(tar, folder, false, cancellationToken);
                    }
                }

                var files = new List<ObjectDiscoveryFinishedEvent>();
                // Recursive and files only, so empty directories produce no event; the order
                // follows the file system.
                foreach (var path in Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories))
                {
                    var file = new FileInfo(path);
                    // Relative to the extraction folder, with '/' separators on every operating
                    // system, for example "src/app/main.cs".
                    var archivePath = Path.GetRelativePath(folder, path).Replace('\\', '/');
                    // Opened per file and disposed at the end of each iteration, so only one file
                    // handle is open at a time.
                    await using var content = file.OpenRead();
                    // ObjectStorageMetadata holds JSON such as {"ArchivePath":"src/app/main.cs"},
                    // with PascalCase names from default options.
                    files.Add(new ObjectDiscoveryFinishedEvent
                    {
                        TenantId = tenantProvider.TenantId,
                        ScanId = request.ScanId,
                        ObjectDiscoveryType = ObjectDiscoveryType.FILE,
                        DownloadObjectInformation = request.DownloadInformation,
                        ObjectInformation = new ObjectInformation
                        {
                            ScanId = request.ScanId,
                            Name = file.Name,
                            Path = archivePath,
                            Size = file.Length,
                            Hash = await fileHashHelper.ComputeHashForStream(content, HashingAlgorithm.Xxh128, cancellationToken),
                            Created = file.CreationTimeUtc,
                            LastModified = file.LastWriteTimeUtc,
                            ObjectStorageMetadata = JsonSerializer.Serialize(new { ArchivePath = archivePath })
                        }
                    });
                }

                return new DiscoverArchiveCommandResponse { Result = HandlerResponse.ResultType.Success, DiscoveredFiles = files };
            }
            catch (Exception ex) when (ex is HttpRequestException or InvalidDataException or IOException)
            {
                // Only download, corrupt-data and I/O failures become an Error response;
                // cancellation and every other exception propagate after cleanup.
                logger.LogError(ex, "Archive of scan {ScanId} could not be discovered", request.ScanId);
                return new DiscoverArchiveCommandResponse { Result = HandlerResponse.ResultType.Error, ResponseMessage = ex.Message };
            }
            finally
            {
                // A recursive delete that runs on success, on a handled error and on a propagating
                // exception alike.
                Directory.Delete(folder, true);
            }
        }
    }
}

namespace Mddso.Common.Helpers
{
    public interface IFileHashHelper
    {
        Task<string> ComputeHashForStream(Stream stream, HashingAlgorithm algorithm, CancellationToken cancellationToken);
    }

    public class FileHashHelper : IFileHashHelper
    {
        public async Task<string> ComputeHashForStream(Stream stream, HashingAlgorithm algorithm, CancellationToken cancellationToken)
        {
            // Hashes the stream from its current position to the end, as 32 lowercase hex
            // characters.
            var hash = new System.IO.Hashing.XxHash128();
            await hash.AppendAsync(stream, cancellationToken);
            return Convert.ToHexStringLower(hash.GetCurrentHash());
        }
    }
}

namespace Mddso.Common.Services.Interfaces
{
    /// <summary>
    /// Starts the download an object's download information describes.
    /// </summary>
    public class ObjectDownloader(IHttpClientFactory httpClientFactory) : IObjectDownloader
    {
        public async Task<StreamDownloadResult> DownloadObjectAsync(DownloadObjectInformation downloadObjectInformation, CancellationToken cancellationToken)
        {
            // The request message is disposed on return, but the response is not, because the
            // caller owns it through StreamDownloadResult.
            using var request = new HttpRequestMessage(HttpMethod.Get, downloadObjectInformation.DownloadEndpoint);
            foreach (var (name, value) in downloadObjectInformation.Headers)
            {
                // Values such as Authorization are added without format checks; a name the
                // request-header collection refuses, such as a content header, is dropped
                // silently.
                request.Headers.TryAddWithoutValidation(name, value);
            }

            // ResponseHeadersRead returns once the headers arrive, so the body streams to the
            // caller instead of being buffered.
            var response = await httpClientFactory.CreateClient("SecureClient").SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
            // A non-success status throws HttpRequestException, which the archive handler turns
            // into an Error response.
            response.EnsureSuccessStatusCode();
            return new StreamDownloadResult(response);
        }
    }

    public static class DownloadHelper
    {
        /// <summary>
        /// Requests application/zip; the authorization text is placed verbatim in the Authorization
        /// header.
        /// </summary>
        public static RestNoSizeDownloadObjectInformation GenerateZipDownloadInformation(string downloadLink, string fileName, string authorizationInformation) =>
            GenerateDownloadInformation(downloadLink, fileName, authorizationInformation, "application/zip");

        /// <summary>
        /// The result is typed as the no-size variant, so Length keeps its default of 0. new Uri
        /// throws UriFormatException on a relative or malformed link.
        /// </summary>
        public static RestNoSizeDownloadObjectInformation GenerateDownloadInformation(string downloadLink, string fileName, string authorizationInformation, string accept) =>
            new()
            {
                Headers = new Dictionary<string, string>
                {
                    { "User-agent", "MDSecureSupplyChain" },
                    { "Authorization", authorizationInformation },
                    { "Accept", accept }
                },
                DownloadEndpoint = new Uri(downloadLink),
                FileName = fileName,
                Protocol = DownloadProtocol.REST
            };
    }
}
