/*
 * Reports what the service offers: the Discovery and Query capabilities and the same six protocol
 * types that ProtocolValidator accepts, each call returning a new list.
 */
using Mddso.Common.Models;
using Mddso.Common.Services.Interfaces;

namespace Jalridex.Mddso.SourceCode.Integrations
{
    internal class ServiceCapabilityResolver : IServiceCapabilityResolver
    {
        public List<ServiceCapability> GetSupportedCapabilities()
        {
            return [ServiceCapability.Discovery, ServiceCapability.Query];
        }

        public List<ProtocolType> GetSupportedProtocolTypes()
        {
            return [ProtocolType.GitLab, ProtocolType.Svn, ProtocolType.Bitbucket, ProtocolType.GitHub, ProtocolType.AzureDevOps, ProtocolType.Gitea];
        }
    }
}
