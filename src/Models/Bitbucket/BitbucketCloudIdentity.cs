/*
 * Holds a Bitbucket Cloud workspace and repository name; the workspace alone serves as the owner
 * filter and the repository name as the slug.
 */
using System.Diagnostics.CodeAnalysis;

namespace Jalridex.Mddso.SourceCode.Models.Bitbucket;

public class BitbucketCloudIdentity : IBitbucketIdentity
{
    private string WorkspaceName { get; }
    private string RepositoryName { get; }

    public BitbucketCloudIdentity(string workspaceName, string repositoryName)
    {
        WorkspaceName = workspaceName;
        RepositoryName = repositoryName;
    }

    public string GetRepositoryId()
    {
        // Two-part ID, for example workspace "acme" with repository "api" gives "acme/api".
        return WorkspaceName + "/" + RepositoryName;
    }

    public string GetRepositoryOwnerFilter()
    {
        return WorkspaceName;
    }

    public string GetRepositorySlug()
    {
        return RepositoryName;
    }
}
