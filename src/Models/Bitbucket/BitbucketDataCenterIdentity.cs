/*
 * Holds a Bitbucket Data Center owner type, owner slug and repository slug, and joins them with
 * slashes into repository IDs and owner filters.
 */
using System.Diagnostics.CodeAnalysis;

namespace Jalridex.Mddso.SourceCode.Models.Bitbucket;

public class BitbucketDataCenterIdentity : IBitbucketIdentity
{
    private string OwnerType { get; }
    private string OwnerSlug { get; }
    private string RepositorySlug { get; }

    public BitbucketDataCenterIdentity(string ownerType, string ownerSlug, string repositorySlug)
    {
        OwnerType = ownerType;
        OwnerSlug = ownerSlug;
        RepositorySlug = repositorySlug;
    }

    public string GetRepositoryId()
    {
        // Three-part ID, for example "projects", "CORE", "web" gives "projects/CORE/web".
        return $"{OwnerType}/{OwnerSlug}/{RepositorySlug}";
    }

    public string GetRepositoryOwnerFilter()
    {
        // Same as the ID without its final repository segment.
        return OwnerType + "/" + OwnerSlug;
    }

    public string GetRepositorySlug()
    {
        return RepositorySlug;
    }
}
