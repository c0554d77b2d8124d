/*
 * Picks the storage-specific discovery data type for a protocol and builds it from the scan
 * composite.
 */
using Mddso.Common.Data.Projections;
using Mddso.Common.Events.Discovery;
using Mddso.Common.Models;
using Mddso.Common.Services.Interfaces.ServiceSpecific;
using Jalridex.Mddso.SourceCode.Models.Bitbucket;
using Jalridex.Mddso.SourceCode.Models.AzureDevOps;
using Jalridex.Mddso.SourceCode.Models.GitHub;
using Jalridex.Mddso.SourceCode.Models.GitLab;
using Jalridex.Mddso.SourceCode.Models.Gitea;
using Jalridex.Mddso.SourceCode.Models.Svn;

namespace Jalridex.Mddso.SourceCode.Services;

public class StorageSpecificDiscoveryDataFactory : IStorageSpecificDiscoveryDataFactory
{
    public StorageSpecificDiscoveryData CreateStorageSpecificDiscoveryData(ProtocolType protocolType,
        ScanCompositeProjectionSql scanComposite, DiscoveryInformation discoveryInformation)
    {
        // Each supported protocol builds its data from scanComposite alone, and
        // discoveryInformation is not used. Any ProtocolType value not listed throws
        // InvalidOperationException naming the protocol, so a new protocol needs its own arm here.
        return protocolType switch
        {
            ProtocolType.GitHub => GitHubDiscoveryData.FromRequestDiscoveryStartEvent(scanComposite),
            ProtocolType.Bitbucket => BitbucketDiscoveryData.FromRequestDiscoveryStartEvent(scanComposite),
            ProtocolType.GitLab => GitLabDiscoveryData.FromRequestDiscoveryStartEvent(scanComposite),
            ProtocolType.AzureDevOps => AzureDevOpsDiscoveryData.FromRequestDiscoveryStartEvent(scanComposite),
            ProtocolType.Svn => SvnDiscoveryData.FromRequestDiscoveryStartEvent(scanComposite),
            ProtocolType.Gitea => GiteaDiscoveryData.FromRequestDiscoveryStartEvent(scanComposite),
            _ => throw new InvalidOperationException($"Unsupported protocol type: {protocolType}")
        };
    }
}
