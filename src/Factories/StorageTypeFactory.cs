/*
 * Maps a protocol to a StorageType record built from fixed per-protocol constants. Each call
 * creates a new StorageType, so a caller can change its copy without affecting others. All six
 * protocols share category 2, and each protocol uses the same number for its protocol code and its
 * vendor code. An unlisted protocol throws ArgumentException instead of getting a default.
 */
using Mddso.Common.Models;

namespace Jalridex.Mddso.SourceCode.Factories;

public static class StorageTypeFactory
{
    /// <summary>
    /// Name values are passed through exactly as written. The Azure DevOps name contains a space,
    /// unlike the enum member it is chosen for.
    /// </summary>
    private const string GitLabStorageName = "GitLab";
    private const int GitLabCategoryType = 2;
    /// <summary>
    /// This integer code is separate from the ProtocolType enum value being switched on. The two
    /// are linked only through this table.
    /// </summary>
    private const int GitLabSdkProtocolType = 108;
    private const int GitLabSdkVendorType = 108;

    private const string SvnStorageName = "Svn";
    private const int SvnCategoryType = 2;
    private const int SvnSdkProtocolType = 110;
    private const int SvnSdkVendorType = 110;

    private const string BitbucketStorageName = "Bitbucket";
    private const int BitbucketCategoryType = 2;
    private const int BitbucketSdkProtocolType = 102;
    private const int BitbucketSdkVendorType = 102;

    private const string GitHubStorageName = "GitHub";
    private const int GitHubCategoryType = 2;
    private const int GitHubSdkProtocolType = 100;
    private const int GitHubSdkVendorType = 100;

    private const string AzureDevOpsSourceStorageName = "Azure DevOps";
    private const int AzureDevOpsSourceCategoryType = 2;
    private const int AzureDevOpsSourceSdkProtocolType = 111;
    private const int AzureDevOpsSourceSdkVendorType = 111;

    private const string GiteaStorageName = "Gitea";
    private const int GiteaCategoryType = 2;
    private const int GiteaSdkProtocolType = 115;
    private const int GiteaSdkVendorType = 115;

    /// <summary>
    /// For example, ProtocolType.Svn yields Name "Svn", CategoryType 2, ProtocolType 110 and
    /// VendorType 110. The returned ProtocolType is an integer code, not the enum that was passed
    /// in.
    /// </summary>
    public static StorageType GetStorageType(ProtocolType protocolType)
    {
        // A new protocol needs both its own constants and an arm here; otherwise this method
        // throws for it.
        return protocolType switch
        {
            ProtocolType.GitLab => new StorageType
            {
                Name = GitLabStorageName,
                CategoryType = GitLabCategoryType,
                ProtocolType = GitLabSdkProtocolType,
                VendorType = GitLabSdkVendorType
            },
            ProtocolType.Svn => new StorageType
            {
                Name = SvnStorageName,
                CategoryType = SvnCategoryType,
                ProtocolType = SvnSdkProtocolType,
                VendorType = SvnSdkVendorType
            },
            ProtocolType.Bitbucket => new StorageType
            {
                Name = BitbucketStorageName,
                CategoryType = BitbucketCategoryType,
                ProtocolType = BitbucketSdkProtocolType,
                VendorType = BitbucketSdkVendorType
            },
            ProtocolType.GitHub => new StorageType
            {
                Name = GitHubStorageName,
                CategoryType = GitHubCategoryType,
                ProtocolType = GitHubSdkProtocolType,
                VendorType = GitHubSdkVendorType
            },
            ProtocolType.AzureDevOps => new StorageType
            {
                Name = AzureDevOpsSourceStorageName,
                CategoryType = AzureDevOpsSourceCategoryType,
                ProtocolType = AzureDevOpsSourceSdkProtocolType,
                VendorType = AzureDevOpsSourceSdkVendorType
            },
            ProtocolType.Gitea => new StorageType
            {
                Name = GiteaStorageName,
                CategoryType = GiteaCategoryType,
                ProtocolType = GiteaSdkProtocolType,
                VendorType = GiteaSdkVendorType
            },
            _ => throw new ArgumentException($"Unsupported protocol type: {protocolType}")
        };
    }
}
