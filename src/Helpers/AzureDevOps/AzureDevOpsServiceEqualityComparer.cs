using Mddso.Common.Events.Discovery;
using Jalridex.Mddso.SourceCode.Models.AzureDevOps;

namespace Jalridex.Mddso.SourceCode.Helpers.AzureDevOps;

/// <summary>
/// Equality comparer for Azure DevOps services and related data structures
/// Provides comparison methods to check if existing data matches new data
/// </summary>
internal static class AzureDevOpsServiceEqualityComparer
{
    /// <summary>
    /// Two storages match only when both are present, names match ignoring case and the storage
    /// types are equal; null on either side always counts as different.
    /// </summary>
    public static bool AreStoragesEqual(StorageMessage? existingStorage, AzureDevOpsStorageMessage? currentStorage)
    {
        if (existingStorage == null || currentStorage == null)
            return false;

        if (!string.Equals(existingStorage.Name, currentStorage.Name, StringComparison.OrdinalIgnoreCase))
            return false;

        if (existingStorage.StorageType != currentStorage.StorageType)
            return false;

        return true;
    }
}
