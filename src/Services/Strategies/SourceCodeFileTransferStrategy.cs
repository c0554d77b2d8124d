/*
 * Serves a repository as a Git bundle file for cross-domain file transfer. GetFileTransfer accepts
 * only repository bundle requests, deserializes their credentials, and resolves the repository URL
 * and details from the native repository ID. It then has the Git CLI client create a bundle, while
 * clone progress lines go over a channel to a consumer that reports them to the transfer tracker.
 * It returns the bundle's size and chunk layout together with an open read stream and a callback
 * that runs the Git client's bundle cleanup. The caller then owns the stream and is responsible
 * for invoking that callback.
 */
using Mddso.Common.Classes;
using Mddso.Common.Data.Entities;
using Mddso.Common.Helpers;
using Mddso.Common.Models;
using Mddso.Common.Services.Classes;
using Mddso.Common.Services.Interfaces.ServiceSpecific;
using Mddso.Common.Services.Interfaces.ServiceSpecific.Strategies;
using mddso.common.grpc;
using Jalridex.Mddso.SourceCode.Clients.Git;
using Jalridex.Mddso.SourceCode.Factories;
using Jalridex.Mddso.SourceCode.Helpers;
using Jalridex.Mddso.SourceCode.Integrations;
using System.Threading.Channels;
using FileInfo = mddso.common.grpc.FileInfo;

namespace Jalridex.Mddso.SourceCode.Services.Strategies;

internal sealed class SourceCodeFileTransferStrategy(
    ICredentialsDeserializer credentialsDeserializer,
    IRepositoryNameHelper repositoryNameHelper,
    IIntegrationClientFactory integrationClientFactory,
    IGitCliClient gitCliClient,
    ICrossDomainTransferTracker transferTracker
) : IFileTransferStrategy
{
    private ICredentialsDeserializer _credentialsDeserializer = credentialsDeserializer;
    private IRepositoryNameHelper _repositoryNameHelper = repositoryNameHelper;
    private IIntegrationClientFactory _integrationClientFactory = integrationClientFactory;
    private IGitCliClient _gitCliClient = gitCliClient;
    private ICrossDomainTransferTracker _transferTracker = transferTracker;

    public int ExtraBufferSize => 0;

    public async Task<FileTransferResult> GetFileTransfer(
        FileDownloadRequest request,
        int chunkSize,
        CancellationToken cancellationToken)
    {
        // Any other request kind throws NotSupportedException before any other work is done.
        var bundleRequest = GetRepositoryBundleRequest(request);

        // A blank reference is rejected, because the reference chooses what goes into the bundle
        // and is returned in the result.
        if (string.IsNullOrWhiteSpace(bundleRequest.Reference))
        {
            throw new InvalidOperationException("Repository bundle reference is required.");
        }

        // The request's protocol number is cast to ProtocolType and used for deserialization, the
        // URL lookup and client creation alike.
        if (!_credentialsDeserializer.TryDeserializeCredentials(bundleRequest.Credentials, (ProtocolType)bundleRequest.ProtocolType,
                out var credentials))
        {
            throw new InvalidOperationException("Unable to deserialize repository bundle credentials.");
        }

        // A null native ID stops the transfer; the same native ID drives both the URL lookup and
        // the repository lookup.
        var nativeId = MetadataHelper.GetRepoNativeId(bundleRequest.RepositoryId)
                       ?? throw new InvalidOperationException("Unable to determine repository name from repository ID.");

        var repositoryUrl = await _repositoryNameHelper.GetRepositoryUrlFromId(
            (ProtocolType)bundleRequest.ProtocolType, credentials, nativeId);

        var integrationClient = _integrationClientFactory.CreateClient((ProtocolType)bundleRequest.ProtocolType, credentials);
        var repositoryInfo = await integrationClient.GetRepositoryById(nativeId, cancellationToken);

        GitBundleInfo bundle;
        // The channel is unbounded, with one writer (the Git client) and one reader
        // (ConsumeCloneProgress), so writing progress never waits on tracker calls.
        var progressChannel = Channel.CreateUnbounded<string>(new UnboundedChannelOptions
        {
            SingleWriter = true,
            SingleReader = true
        });

        // The consumer starts before the bundle is created, so progress lines are read while
        // cloning runs.
        var progressConsumer = ConsumeCloneProgress(progressChannel.Reader, bundleRequest.TransmissionId, cancellationToken);
        try
        {
            // With the environment flag on, the bundle holds the full commit history; otherwise
            // depth 1 keeps only the latest commit of the reference.
            bundle = CommonEnvironmentVariables.IsCrossDomainCopyEntireGitCommitHistoryEnabled
                ? await _gitCliClient.CreateBundle(repositoryUrl, bundleRequest.Reference, depth: null, progressChannel.Writer, cancellationToken)
                : await _gitCliClient.CreateBundle(repositoryUrl, bundleRequest.Reference, depth: 1, progressChannel.Writer, cancellationToken);
        }
        finally
        {
            // Awaiting here in finally keeps the consumer from outliving this call even when
            // CreateBundle throws; it ends once the writer is completed or the token is cancelled.
            await progressConsumer;
        }

        try
        {
            var fileInfo = new System.IO.FileInfo(bundle.BundlePath);
            var fileSize = fileInfo.Length;
            // This is ceiling division: 10 bytes with chunkSize 4 gives (10 + 3) / 4 = 3 chunks.
            // chunkSize must be positive, because zero throws DivideByZeroException.
            var chunkCount = (fileSize + chunkSize - 1) / chunkSize;

            return new FileTransferResult(
                new FileInfo
                {
                    FileName = fileInfo.Name,
                    ChunkCount = chunkCount,
                    ChunkSize = chunkSize,
                    FileSize = fileSize,
                    RepositoryBundleAdditionalInfo = new RepositoryBundleAdditionalInfo
                    {
                        RepositoryId = bundleRequest.RepositoryId,
                        RepositoryName = repositoryInfo.Name,
                        Reference = bundleRequest.Reference,
                        Organization = bundleRequest.Organization,
                        ServiceId = request.RepositoryBundleDownloadRequest.ServiceId
                    }
                },
                File.OpenRead(bundle.BundlePath),
                () => _gitCliClient.CleanupBundle(bundle, CancellationToken.None));
        }
        catch
        {
            // If reading the file or opening the stream fails, no result carries the cleanup
            // callback, so cleanup runs here; CancellationToken.None lets it run even after
            // cancellation.
            await _gitCliClient.CleanupBundle(bundle, CancellationToken.None);
            throw;
        }
    }

    private async Task ConsumeCloneProgress(
        ChannelReader<string> reader,
        string transmissionId,
        CancellationToken cancellationToken)
    {
        // Without a transmission ID nothing is tracked, but the channel is still drained so that
        // the loop ends together with the writer.
        if (string.IsNullOrEmpty(transmissionId))
        {
            await foreach (var _ in reader.ReadAllAsync(cancellationToken))
            {
            }

            return;
        }

        var logContext = new CrossDomainLogContext { TransmissionId = transmissionId };
        // If the read loop is cancelled, the consumer ends quietly, so awaiting it in
        // GetFileTransfer's finally does not replace CreateBundle's outcome with a cancellation
        // error.
        try
        {
            // Tracker calls use CancellationToken.None so that an update already started is not
            // cut off; only the read loop follows the token.
            await _transferTracker.LogOngoing(logContext, CrossDomainLogStep.BundleCreation,
                CancellationToken.None);

            await foreach (var line in reader.ReadAllAsync(cancellationToken))
            {
                // Lines the parser does not recognize come back as null and are skipped.
                var progress = GitProgressParser.TryParse(line);
                if (progress is not null)
                {
                    await _transferTracker.UpdateCloneProgress(transmissionId, progress.BytesDone, progress.BytesTotal,
                        CancellationToken.None);
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    private static RepositoryBundleDownloadRequest GetRepositoryBundleRequest(FileDownloadRequest request)
    {
        if (request.RequestCase is not FileDownloadRequest.RequestOneofCase.RepositoryBundleDownloadRequest)
        {
            throw new NotSupportedException(
                "Only RepositoryBundleDownloadRequest is supported for sourcecode file transfer.");
        }

        return request.RepositoryBundleDownloadRequest;
    }
}
