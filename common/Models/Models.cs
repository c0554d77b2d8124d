namespace Mddso.Common.Models
{
    /// <summary>
    /// The kinds of storage the platform knows. The numbers are the platform's wire values.
    /// </summary>
    public enum ProtocolType
    {
        Unknown = 0,
        LocalFolder = 1,
        GitHub = 100,
        Bitbucket = 102,
        GitLab = 108,
        Svn = 110,
        AzureDevOps = 111,
        Gitea = 115
    }

    public enum ServiceCapability
    {
        Discovery,
        Query
    }

    public class StorageType
    {
        public string Name { get; init; } = string.Empty;
        public int CategoryType { get; init; }
        public int ProtocolType { get; init; }
        public int VendorType { get; init; }
    }

    /// <summary>
    /// Compared by value: two storages have the same type when their protocols match.
    /// </summary>
    public record StorageTypeMessage
    {
        public StorageTypeMessage()
        {
        }

        public StorageTypeMessage(ProtocolType protocolType) => ProtocolType = protocolType;

        public ProtocolType ProtocolType { get; set; }
    }

    public class SoftDeleteRemediation
    {
        public bool IsEnabled { get; init; }
        public string? CommitMessage { get; init; }
    }

    /// <summary>
    /// What a storage kind needs beyond the scan to run its discovery.
    /// </summary>
    public abstract class StorageSpecificDiscoveryData
    {
    }
}

namespace Mddso.Common.Models.Pagination
{
    public class Pagination
    {
        public Pagination()
        {
        }

        public Pagination(ushort pageSize, int page)
        {
            PageSize = pageSize;
            Page = page;
        }

        public ushort? PageSize { get; set; }
        public int? Page { get; set; }
        public string? Cursor { get; set; }

        /// <summary>
        /// What the listing is narrowed to, such as a project or a workspace.
        /// </summary>
        public string? ContentFilter { get; set; }

        /// <summary>
        /// The hash of the prioritized repositories the cursor belongs to.
        /// </summary>
        public string? PrioritizedRepositoriesHash { get; set; }
    }

    public class PageBasedPagination
    {
        public int Page { get; init; }
        public int PageSize { get; init; }
        public int? SkipInsidePage { get; init; }
        public int? Take { get; init; }
    }

    public class PaginationProps
    {
        public Pagination? Pagination { get; init; }
        public List<PrioritizedRepositories> PrioritizedRepositories { get; init; } = [];
        public string? Cursor { get; init; }
        public ushort NumberOfRequestedItems { get; init; }
        public string ConnectionName { get; init; } = string.Empty;
    }

    public class PrioritizedRepositories
    {
        public string RepositoryId { get; set; } = string.Empty;
        public string? RepositoryName { get; set; }
        public bool WasShown { get; set; }
    }

    public class ValidationResult<T>
    {
        public List<T> Repositories { get; init; } = [];
        public List<PrioritizedRepositories> PrioritizedRepositories { get; init; } = [];
    }

    public class RepositoriesToValidate<T>
    {
        public required string Id { get; init; }
        public required T Repository { get; init; }
    }
}
