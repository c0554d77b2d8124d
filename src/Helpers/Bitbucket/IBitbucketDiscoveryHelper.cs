/*
 * Expands one Bitbucket directory's listed contents into further directory details to explore,
 * using the client and scan message id passed with each call.
 */
using Jalridex.Mddso.SourceCode.Clients.Bitbucket;
using Jalridex.Mddso.SourceCode.Models.Bitbucket;

namespace Jalridex.Mddso.SourceCode.Helpers.Bitbucket;

/// <summary>
/// Defines operations used during Bitbucket discovery in <see cref="Handlers.Bitbucket.BitbucketDiscoveryHandler" />.
/// </summary>
public interface IBitbucketDiscoveryHelper
{
    Task<IEnumerable<BitbucketDirectoryDetails>> ContentsDiscovery(IBitbucketClient bitbucketClient, BitbucketDirectoryDetails directoryDetails, IEnumerable<BitbucketClientRepositoryContent> repositoryContents, string scanMessageId, CancellationToken cancellationToken = default);
}
