/*
 * Chooses which discovery service handles a scan, based on the request's storage protocol and a
 * per-protocol discovery strategy, and resolves that service from the dependency injection
 * container. The GitLab, SVN and Bitbucket strategies come from environment settings read once in
 * the constructor. Azure DevOps and Gitea are fixed to archive extraction. CreateDiscoveryStrategy
 * then matches protocol and strategy together. An unregistered service and an unsupported
 * combination both end in a DiscoveryException, never a null result.
 */
using Microsoft.Extensions.DependencyInjection;
using Mddso.Common.Events;
using Mddso.Common.Events.Discovery;
using Mddso.Common.Events.Interfaces;
using Mddso.Common.Models;
using Jalridex.Mddso.SourceCode.Classes;
using Jalridex.Mddso.SourceCode.Exceptions;
using Jalridex.Mddso.SourceCode.Services.Discovery;
using Jalridex.Mddso.SourceCode.Services.Discovery.Bitbucket;

namespace Jalridex.Mddso.SourceCode.Factories;

internal sealed class DiscoveryFactory : IDiscoveryFactory
{
    private readonly IServiceProvider _serviceProvider;
    /// <summary>
    /// These strategy fields are captured when the factory is constructed, so a later change to the
    /// environment settings only affects factories created afterwards.
    /// </summary>
    private readonly DiscoveryStrategy _gitLabDiscoveryStrategy;
    private readonly DiscoveryStrategy _svnDiscoveryStrategy;
    private readonly DiscoveryStrategy _bitbucketDiscoveryStrategy;
    private readonly DiscoveryStrategy _gitHubDiscoveryStrategy;
    private readonly DiscoveryStrategy _azureDevOpsDiscoveryStrategy;
    private readonly DiscoveryStrategy _giteaDiscoveryStrategy;

    public DiscoveryFactory(IServiceProvider serviceProvider)
    {
        _serviceProvider = serviceProvider;
        _gitLabDiscoveryStrategy = EnvironmentVariable.GitLabDiscoveryStrategy;
        _svnDiscoveryStrategy = EnvironmentVariable.SvnDiscoveryStrategy;
        _bitbucketDiscoveryStrategy = EnvironmentVariable.BitbucketDiscoveryStrategy;
        // Azure DevOps and Gitea are set to ArchiveExtraction here instead of being read from the
        // environment, so the guarded arms below are the ones their requests match.
        _azureDevOpsDiscoveryStrategy = DiscoveryStrategy.ArchiveExtraction;
        _giteaDiscoveryStrategy = DiscoveryStrategy.ArchiveExtraction;
    }

    /// <summary>
    /// Either returns a resolved discovery service or throws. Every null from the container becomes
    /// a DiscoveryException naming the missing type. Whether each call gets a new instance depends
    /// on how that service type is registered.
    /// </summary>
    public IDiscovery CreateDiscoveryStrategy(ScanTypeMessage scanType, DiscoveryInformation discoveryInformation)
    {
        // Arms are tried top to bottom, and the first one whose protocol matches and whose when
        // guard holds wins. For example, with protocol GitLab and a GitLab setting of
        // ArchiveExtraction, the first arm's guard fails and the second arm resolves the archive
        // extraction service. GitLab with any other setting hits the third arm's error. A
        // Bitbucket or GitHub setting with no matching arm falls through to the last arm and is
        // reported as an unsupported protocol type.
        return discoveryInformation.StorageProtocolType switch
        {
            ProtocolType.GitLab when _gitLabDiscoveryStrategy == DiscoveryStrategy.FullRepositoryDownload => _serviceProvider.GetService<GitLabRepositoryArchiveDiscovery>()
                ?? throw new DiscoveryException(typeof(GitLabRepositoryArchiveDiscovery)),

            ProtocolType.GitLab when _gitLabDiscoveryStrategy == DiscoveryStrategy.ArchiveExtraction =>
                _serviceProvider.GetService<GitLabRepositoryArchiveExtractionDiscovery>()
                ?? throw new DiscoveryException(typeof(GitLabRepositoryArchiveExtractionDiscovery)),

            ProtocolType.GitLab when _gitLabDiscoveryStrategy != DiscoveryStrategy.ArchiveExtraction =>
                throw new DiscoveryException($"GitLab only supports ArchiveExtractionDiscovery, but {_gitLabDiscoveryStrategy} was requested."),

            ProtocolType.Svn when _svnDiscoveryStrategy == DiscoveryStrategy.Regular  => _serviceProvider.GetService<SvnRegularDiscovery>()
                ?? throw new DiscoveryException(typeof(SvnRegularDiscovery)),

            ProtocolType.Svn when _svnDiscoveryStrategy != DiscoveryStrategy.Regular  =>
                throw new DiscoveryException($"SVN only supports RegularDiscovery, but {_svnDiscoveryStrategy} was requested."),

            ProtocolType.Bitbucket when _bitbucketDiscoveryStrategy == DiscoveryStrategy.FullRepositoryDownload  => _serviceProvider.GetService<BitbucketRepositoryArchiveDiscovery>()
                ?? throw new DiscoveryException(typeof(BitbucketRepositoryArchiveDiscovery)),
            
            ProtocolType.Bitbucket when _bitbucketDiscoveryStrategy == DiscoveryStrategy.ArchiveExtraction =>
                _serviceProvider.GetService<BitbucketArchiveExtractionDiscovery>()
                ?? throw new DiscoveryException(typeof(BitbucketArchiveExtractionDiscovery)),

            ProtocolType.GitHub when _gitHubDiscoveryStrategy == DiscoveryStrategy.Regular  => _serviceProvider.GetService<GitHubRegularDiscovery>()
                ?? throw new DiscoveryException(typeof(GitHubRegularDiscovery)),

            ProtocolType.AzureDevOps when _azureDevOpsDiscoveryStrategy == DiscoveryStrategy.ArchiveExtraction =>
                _serviceProvider.GetService<AzureDevOpsArchiveExtractionDiscovery>()
                ?? throw new DiscoveryException(typeof(AzureDevOpsArchiveExtractionDiscovery)),

            //Azure DevOps does not support other discovery strategies at this time.
            ProtocolType.AzureDevOps =>
                throw new DiscoveryException($"Azure DevOps only supports ArchiveExtractionDiscovery, but {_azureDevOpsDiscoveryStrategy} was requested."),

            ProtocolType.Gitea when _giteaDiscoveryStrategy == DiscoveryStrategy.ArchiveExtraction =>
                _serviceProvider.GetService<GiteaArchiveExtractionDiscovery>()
                ?? throw new DiscoveryException(typeof(GiteaArchiveExtractionDiscovery)),

            // Gitea does not support other discovery strategies at this time.
            ProtocolType.Gitea =>
                throw new DiscoveryException($"Gitea only supports ArchiveExtractionDiscovery, but {_giteaDiscoveryStrategy} was requested."),

            _ => throw new DiscoveryException($"Unsupported storage protocol type: {discoveryInformation.StorageProtocolType}")
        };
    }
}
