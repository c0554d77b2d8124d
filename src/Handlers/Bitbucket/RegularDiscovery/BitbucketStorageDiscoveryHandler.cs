/*
 * Runs discovery for one repository branch. It checks that a branch was given, walks the directory
 * tree breadth-first from the given path, and reports Success or Failed. Listings come from the
 * Bitbucket client, while the discovery helper both handles each directory's contents and decides
 * which sub-directories are walked next, so the walk ends only when the helper returns none.
 */
using Microsoft.Extensions.Logging;
using Mddso.Common.Events.Discovery;
using Jalridex.Mddso.SourceCode.Clients.Bitbucket;
using Jalridex.Mddso.SourceCode.Handlers.Bitbucket.Interfaces;
using Jalridex.Mddso.SourceCode.Helpers.Bitbucket;
using Jalridex.Mddso.SourceCode.Models.Bitbucket;

namespace Jalridex.Mddso.SourceCode.Handlers.Bitbucket.RegularDiscovery;

/// <summary>
/// Discovers every file of a repository branch, walking its directories from the root; each file
/// is published by the discovery helper.
/// </summary>
public class BitbucketStorageDiscoveryHandler : IBitbucketDiscoveryHandler
{
    private readonly IBitbucketDiscoveryHelper _bitbucketDiscoveryHelper;
    private readonly ILogger<BitbucketStorageDiscoveryHandler> _logger;

    public BitbucketStorageDiscoveryHandler(IBitbucketDiscoveryHelper bitbucketDiscoveryHelper, ILogger<BitbucketStorageDiscoveryHandler> logger)
    {
        _bitbucketDiscoveryHelper = bitbucketDiscoveryHelper;
        _logger = logger;
    }

    public async Task<DiscoveryRequestFinishedInformation> Handle(IBitbucketClient bitbucketClient, BitbucketDirectoryDetails bitbucketDirectoryDetails,
        DiscoveryInformation discoveryInformation, string scanMessageId, CancellationToken cancellationToken = default)
    {
        // Cancellation is checked before validation, and the catch filter below lets
        // OperationCanceledException through, so cancelling propagates instead of being reported
        // as Failed.
        cancellationToken.ThrowIfCancellationRequested();

        // A blank branch fails at once, before any request is made.
        if (string.IsNullOrWhiteSpace(bitbucketDirectoryDetails.Branch))
        {
            _logger.LogError("Discovery failed for repository ID: {RepositoryId} because there were no branches provided!", bitbucketDirectoryDetails.RepositoryId);
            return new DiscoveryRequestFinishedInformation(DiscoveryRequestFinishedState.Failed);
        }

        // Any other exception ends the whole walk and is logged with the starting path and branch,
        // giving Failed.
        try
        {
            await DiscoverDirectoryTree(_bitbucketDiscoveryHelper, bitbucketClient, bitbucketDirectoryDetails, scanMessageId, cancellationToken);
            return new DiscoveryRequestFinishedInformation(DiscoveryRequestFinishedState.Success);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogError(ex, "Failed to discover repository {RepositoryId} at path \"{Path}\" on branch {Branch}",
                bitbucketDirectoryDetails.RepositoryId, bitbucketDirectoryDetails.Path, bitbucketDirectoryDetails.Branch);
            return new DiscoveryRequestFinishedInformation(DiscoveryRequestFinishedState.Failed);
        }
    }

    /// <summary>
    /// Lists the directory, lets the helper publish its files, and goes on with the sub-directories
    /// the helper hands back until none are left.
    /// </summary>
    internal static async Task DiscoverDirectoryTree(IBitbucketDiscoveryHelper bitbucketDiscoveryHelper, IBitbucketClient bitbucketClient,
        BitbucketDirectoryDetails bitbucketDirectoryDetails, string scanMessageId, CancellationToken cancellationToken)
    {
        // The identity is read once from the encoded repository id and reused for every directory.
        var identity = bitbucketClient.GetIdentity(bitbucketDirectoryDetails.RepositoryId, false);
        // The queue starts with the given details, so the walk begins at their path and branch.
        // Each queued item carries its own path and branch for its listing.
        var directories = new Queue<BitbucketDirectoryDetails>([bitbucketDirectoryDetails]);

        while (directories.TryDequeue(out var directory))
        {
            var contents = await bitbucketClient.GetAllContentsByRef(identity.GetRepositoryOwnerFilter(), identity.GetRepositorySlug(),
                directory.Path, directory.Branch, cancellationToken);

            // Sub-directories are queued in the order the helper returns them.
            foreach (var subDirectory in await bitbucketDiscoveryHelper.ContentsDiscovery(bitbucketClient, directory, contents, scanMessageId, cancellationToken))
            {
                directories.Enqueue(subDirectory);
            }
        }
    }
}
