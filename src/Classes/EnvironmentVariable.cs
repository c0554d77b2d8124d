namespace Jalridex.Mddso.SourceCode.Classes;

/// <summary>
/// How a host's repositories are discovered. Regular is the first member, so a strategy that is
/// never set means Regular.
/// </summary>
public enum DiscoveryStrategy
{
    Regular,
    ArchiveExtraction,
    FullRepositoryDownload,
    RepositoryOnly,
    Hybrid,
    ImageArchiveOnly
}

/// <summary>
/// The service's settings, read from the environment by name (for example
/// GITLAB_DISCOVERY_STRATEGY=FullRepositoryDownload).
/// </summary>
public static class EnvironmentVariable
{
    public static DiscoveryStrategy GitLabDiscoveryStrategy => Read("GITLAB_DISCOVERY_STRATEGY", DiscoveryStrategy.ArchiveExtraction);

    public static DiscoveryStrategy SvnDiscoveryStrategy => Read("SVN_DISCOVERY_STRATEGY", DiscoveryStrategy.Regular);

    public static DiscoveryStrategy BitbucketDiscoveryStrategy => Read("BITBUCKET_DISCOVERY_STRATEGY", DiscoveryStrategy.ArchiveExtraction);

    private static DiscoveryStrategy Read(string name, DiscoveryStrategy defaultValue) =>
        Enum.TryParse<DiscoveryStrategy>(Environment.GetEnvironmentVariable(name), true, out var value) ? value : defaultValue;
}
