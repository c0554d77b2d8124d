/*
 * Checks whether a storage message describes the same location as any message in a collection.
 * Both HasSameLocation overloads feed each candidate to AreStoragesEqual, with the candidate first
 * and the storage being checked second. AreStoragesEqual picks a vendor-specific comparer from the
 * runtime type of that second argument. Any stops at the first match, so an empty collection
 * yields false. An empty collection also never reaches the type switch, so an unsupported type
 * throws only when there is something to compare against.
 */
using Mddso.Common.Events.Discovery;
using Mddso.Common.Services.Interfaces;
using Jalridex.Mddso.SourceCode.Helpers.AzureDevOps;
using Jalridex.Mddso.SourceCode.Helpers.Bitbucket;
using Jalridex.Mddso.SourceCode.Helpers.GitHub;
using Jalridex.Mddso.SourceCode.Helpers.GitLab;
using Jalridex.Mddso.SourceCode.Helpers.Gitea;
using Jalridex.Mddso.SourceCode.Helpers.Svn;
using Jalridex.Mddso.SourceCode.Models.AzureDevOps;
using Jalridex.Mddso.SourceCode.Models.Bitbucket;
using Jalridex.Mddso.SourceCode.Models.GitHub;
using Jalridex.Mddso.SourceCode.Models.GitLab;
using Jalridex.Mddso.SourceCode.Models.Gitea;
using Jalridex.Mddso.SourceCode.Models.Svn;

namespace Jalridex.Mddso.SourceCode.Helpers;

internal class ServiceEqualityComparer : IServiceEqualityComparer
{
    /// <summary>
    /// Accepts object, so a value of an unsupported type is not rejected up front; with an empty
    /// sequence it simply returns false.
    /// </summary>
    public static bool HasSameLocation(object currentStorage, IEnumerable<StorageMessage> storages)
    {
        return storages.Any(s => AreStoragesEqual(s, currentStorage));
    }

    private static bool AreStoragesEqual(StorageMessage storage, object currentStorage)
    {
        // Only currentStorage is matched by type; the candidate is handed to the chosen vendor
        // comparer as its base StorageMessage type.
        return currentStorage switch
        {
            GitLabStorageMessage gitLabCurrentStorage => GitLabServiceEqualityComparer.AreStoragesEqual(storage, gitLabCurrentStorage),
            SvnStorageMessage svnCurrentStorage => SvnServiceEqualityComparer.AreStoragesEqual(storage, svnCurrentStorage),
            BitbucketStorageMessage bitbucketCurrentStorage => BitbucketServiceEqualityComparer.AreStoragesEqual(storage, bitbucketCurrentStorage),
            GitHubStorageMessage githubCurrentStorage => GitHubServiceEqualityComparer.AreStoragesEqual(storage, githubCurrentStorage),
            AzureDevOpsStorageMessage adoCurrentStorage => AzureDevOpsServiceEqualityComparer.AreStoragesEqual(storage, adoCurrentStorage),
            GiteaStorageMessage giteaCurrentStorage => GiteaServiceEqualityComparer.AreStoragesEqual(storage, giteaCurrentStorage),
            _ => throw new InvalidOperationException($"Invalid StorageMessage type '{currentStorage.GetType().Name}' provided for service equality comparison!" ),
        };
    }

    /// <summary>
    /// Instance form for the interface, with the same behaviour as the static overload.
    /// </summary>
    public bool HasSameLocation(StorageMessage storage, IEnumerable<StorageMessage> sameVendorTypeStorages)
    {
        return sameVendorTypeStorages.Any(s => AreStoragesEqual(s, storage));
    }
}
