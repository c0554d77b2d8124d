/*
 * Chooses the IDiscovery implementation for a scan in two steps: it matches the storage protocol
 * type, then the discovery strategy set for that protocol, and resolves the chosen class from the
 * dependency injection container. The strategies are read once in the constructor, so a change to
 * the environment settings only takes effect when a new factory is built. A protocol and strategy
 * pair with no matching case throws DiscoveryException. So does a class that the container cannot
 * supply.
 */
using Mddso.Common.Events;
using Mddso.Common.Events.Discovery;
using Mddso.Common.Events.Interfaces;
using Jalridex.Mddso.SourceCode.Exceptions;
using Microsoft.Extensions.DependencyInjection;
using Jalridex.Mddso.SourceCode.Classes;
using Jalridex.Mddso.SourceCode.Services.Discovery.Bitbucket;
using ProtocolType = Mddso.Common.Models.ProtocolType;

namespace Jalridex.Mddso.SourceCode.Services.Discovery
{
    public class SourceCodeDiscoveryFactory : IDiscoveryFactory
    {
        private IServiceProvider _serviceProvider;
        /// <summary>
        /// Per-protocol strategies are captured at construction, and CreateDiscoveryStrategy only
        /// reads them.
        /// </summary>
        private readonly DiscoveryStrategy _gitLabDiscoveryStrategy;
        private readonly DiscoveryStrategy _svnDiscoveryStrategy;
        private readonly DiscoveryStrategy _bitbucketDiscoveryStrategy;
        private readonly DiscoveryStrategy _gitHubDiscoveryStrategy;
        private readonly DiscoveryStrategy _azureDevOpsDiscoveryStrategy;

        public SourceCodeDiscoveryFactory(IServiceProvider serviceProvider)
        {
            _serviceProvider = serviceProvider;
            // Read the discovery strategy from the environment variable
            _gitLabDiscoveryStrategy = EnvironmentVariable.GitLabDiscoveryStrategy;
            _svnDiscoveryStrategy = EnvironmentVariable.SvnDiscoveryStrategy;
            _bitbucketDiscoveryStrategy = EnvironmentVariable.BitbucketDiscoveryStrategy;
            // Because this value is set in code rather than read from the environment, the Azure
            // DevOps branch always resolves AzureDevOpsArchiveExtractionDiscovery, and its
            // throwing arm cannot be reached while this assignment holds.
            _azureDevOpsDiscoveryStrategy = DiscoveryStrategy.ArchiveExtraction; // Azure DevOps doesn't have regular discovery support
        }
        /// <summary>
        /// The outer switch picks the protocol and the inner switch picks the strategy. For
        /// example, GitLab configured with ArchiveExtraction resolves
        /// GitLabRepositoryArchiveExtractionDiscovery. GitLab configured with Regular falls to the
        /// throwing arm, and so does any protocol value not listed.
        /// </summary>
        public IDiscovery CreateDiscoveryStrategy(ScanTypeMessage scanType, DiscoveryInformation discoveryInformation)
        {
            return discoveryInformation.StorageProtocolType switch
            {
                ProtocolType.GitLab => _gitLabDiscoveryStrategy switch
                {
                    DiscoveryStrategy.FullRepositoryDownload => GetService<GitLabRepositoryArchiveDiscovery>(),
                    DiscoveryStrategy.ArchiveExtraction => GetService<GitLabRepositoryArchiveExtractionDiscovery>(),
                    _ => throw new DiscoveryException($"GitLab only supports ArchiveExtractionDiscovery, but {_gitLabDiscoveryStrategy} was requested.")
                },
                ProtocolType.Svn =>_svnDiscoveryStrategy switch
                {
                    DiscoveryStrategy.Regular => GetService<SvnRegularDiscovery>(),
                    _ => throw new DiscoveryException($"SVN only supports RegularDiscovery, but {_svnDiscoveryStrategy} was requested.")
                } ,
                ProtocolType.Bitbucket => _bitbucketDiscoveryStrategy switch
                {
                    //Regular Discovery doesn't work for bitbucket because it only provides direct tar links
                    DiscoveryStrategy.FullRepositoryDownload => GetService<BitbucketRepositoryArchiveDiscovery>(),
                    DiscoveryStrategy.ArchiveExtraction => GetService<BitbucketArchiveExtractionDiscovery>(),
                    _ => throw new DiscoveryException($"Unsupported storage protocol type: {discoveryInformation.StorageProtocolType}")
                },
                ProtocolType.GitHub => _gitHubDiscoveryStrategy switch
                {
                    DiscoveryStrategy.Regular => GetService<GitHubRegularDiscovery>(),
                    _ => throw new DiscoveryException($"Unsupported storage protocol type: {discoveryInformation.StorageProtocolType}")
                },
                ProtocolType.AzureDevOps =>_azureDevOpsDiscoveryStrategy switch
                {
                    DiscoveryStrategy.ArchiveExtraction => GetService<AzureDevOpsArchiveExtractionDiscovery>(),
                    _ => throw new DiscoveryException($"Azure DevOps only supports ArchiveExtractionDiscovery, but {_azureDevOpsDiscoveryStrategy} was requested.")
                },
                _ => throw new DiscoveryException($"Unsupported storage protocol type: {discoveryInformation.StorageProtocolType}")
            };
        }
        /// <summary>
        /// GetService returns null for a type that is not registered. That null becomes a
        /// DiscoveryException built from typeof(T), so callers of CreateDiscoveryStrategy get the
        /// same exception type for a missing registration as for an unsupported combination.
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
