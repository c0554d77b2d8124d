using Pritenex.Common.Events;
using Pritenex.Common.Events.Discovery;
using Pritenex.Common.Events.Interfaces;
using Pritenex.Common.Exceptions;
using Microsoft.Extensions.DependencyInjection;
using Jalridex.Pritenex.SourceCode.Classes;
using Jalridex.Pritenex.SourceCode.Services.Discovery.Bitbucket;
using ProtocolType = Pritenex.Common.Models.ProtocolType;

namespace Jalridex.Pritenex.SourceCode.Services.Discovery
{
    /// <summary>
    /// Maps a repository's protocol type plus the strategy configured for it to one discovery
    /// implementation, resolved from the service provider on every call.
    /// </summary>
    public class SourceCodeDiscoveryFactory : IDiscoveryFactory
    {
        private IServiceProvider _serviceProvider;
        private readonly DiscoveryStrategy _gitLabDiscoveryStrategy;
        private readonly DiscoveryStrategy _svnDiscoveryStrategy;
        private readonly DiscoveryStrategy _bitbucketDiscoveryStrategy;
        private readonly DiscoveryStrategy _gitHubDiscoveryStrategy;
        private readonly DiscoveryStrategy _azureDevOpsDiscoveryStrategy;

        /// <summary>
        /// Strategies are read once here, so changing the environment settings needs a new factory
        /// instance to take effect.
        /// </summary>
        public SourceCodeDiscoveryFactory(IServiceProvider serviceProvider)
        {
            _serviceProvider = serviceProvider;
            // Read the discovery strategy from the environment variable
            _gitLabDiscoveryStrategy = EnvironmentVariable.GitLabDiscoveryStrategy;
            _svnDiscoveryStrategy = EnvironmentVariable.SvnDiscoveryStrategy;
            _bitbucketDiscoveryStrategy = EnvironmentVariable.BitbucketDiscoveryStrategy;
            // Fixed rather than configurable, so the Azure DevOps branch below can only ever
            // resolve the archive extraction discovery.
            _azureDevOpsDiscoveryStrategy = DiscoveryStrategy.ArchiveExtraction; // Azure DevOps doesn't have regular discovery support
        }
        public IDiscovery CreateDiscoveryStrategy(ScanTypeMessage scanType, DiscoveryInformation discoveryInformation)
        {
            // Any protocol or strategy combination not listed throws a DiscoveryException instead
            // of falling back to a default.
            return discoveryInformation.StorageProtocolType switch
            {
                ProtocolType.Gitlab => _gitLabDiscoveryStrategy switch
                {
                    DiscoveryStrategy.Archive => GetService<GitLabRepositoryArchiveDiscovery>(),
                    DiscoveryStrategy.ArchiveExtraction => GetService<GitLabRepositoryArchiveExtractionDiscovery>(),
                    _ => throw new DiscoveryException($"GitLab only supports ArchiveExtractionDiscovery, but {_gitLabDiscoveryStrategy} was requested.")
                },
                ProtocolType.Subversion =>_svnDiscoveryStrategy switch
                {
                    DiscoveryStrategy.Regular => GetService<SvnRegularDiscovery>(),
                    _ => throw new DiscoveryException($"SVN only supports RegularDiscovery, but {_svnDiscoveryStrategy} was requested.")
                } ,
                ProtocolType.Bitbucket => _bitbucketDiscoveryStrategy switch
                {
                    //Regular Discovery doesn't work for bitbucket because it only provides direct tar links
                    DiscoveryStrategy.Archive => GetService<BitbucketRepositoryArchiveDiscovery>(),
                    DiscoveryStrategy.ArchiveExtraction => GetService<BitbucketArchiveExtractionDiscovery>(),
                    _ => throw new DiscoveryException($"Unsupported storage protocol type: {discoveryInformation.StorageProtocolType}")
                },
                ProtocolType.Github => _gitHubDiscoveryStrategy switch
                {
                    DiscoveryStrategy.Regular => GetService<GitHubRegularDiscovery>(),
                    _ => throw new DiscoveryException($"Unsupported storage protocol type: {discoveryInformation.StorageProtocolType}")
                },
                ProtocolType.AzureDevOpsSvcUrl =>_azureDevOpsDiscoveryStrategy switch
                {
                    DiscoveryStrategy.ArchiveExtraction => GetService<AzureDevOpsArchiveExtractionDiscovery>(),
                    _ => throw new DiscoveryException($"Azure DevOps only supports ArchiveExtractionDiscovery, but {_azureDevOpsDiscoveryStrategy} was requested.")
                },
                _ => throw new DiscoveryException($"Unsupported storage protocol type: {discoveryInformation.StorageProtocolType}")
            };
        }
        /// <summary>
        /// Turns an unregistered discovery type into a DiscoveryException naming that type, rather
        /// than returning null to the caller.
        /// </summary>
        private T GetService<T>() where T : IDiscovery
        {
            var service = _serviceProvider.GetService<T>();
            if (service == null)
            {
                throw new DiscoveryException(typeof(T));
            }
            return service;
        }
    }
}
