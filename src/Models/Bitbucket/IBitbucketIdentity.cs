/*
 * Exposes a Bitbucket repository's id, owner filter and slug as strings.
 */
namespace Jalridex.Mddso.SourceCode.Models.Bitbucket;

public interface IBitbucketIdentity
{
    string GetRepositoryId();
    string GetRepositoryOwnerFilter();
    string GetRepositorySlug();
}
