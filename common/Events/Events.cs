/*
 * Event and message contracts that pass between discovery and the storage services. They cover
 * storage and scan descriptors and the discovery request (DiscoveryData) with its mode and
 * per-protocol data. The per-object ObjectDiscoveryFinishedEvent results are collected into a
 * DiscoveryRequestFinishedInformation. The file also holds the enumeration requests that carry
 * search and pagination. IDiscoveryFactory picks an IDiscovery from the scan type and discovery
 * information, and StartDiscovery then runs that strategy against the scan's projection, yielding
 * the finished state and the discovered objects.
 */
using jalridex.mdcs.common;
using jalridex.mdss.eventbus.common;
using Mddso.Common.Data.Composites;
using Mddso.Common.Events.Discovery;
using Mddso.Common.Models;
using Mddso.Common.Models.Pagination;
using Mddso.Common.Services.Interfaces.ServiceSpecific;

namespace Mddso.Common.Events
{
    /// <summary>
    /// The storage a discovery runs on, with what the service needs to reach it.
    /// </summary>
    public class DiscoveryStorageMessage
    {
        public string Name { get; init; } = string.Empty;
        /// <summary>
        /// Defaults to a new instance, so a message built without a storage type still carries one.
        /// </summary>
        public StorageTypeMessage StorageType { get; init; } = new();
    }

    public class ScanTypeMessage
    {
    }

    public class GenerateDownloadObjectInformationRpcEvent
    {
        public ProtocolType ProtocolType { get; init; }
        public StorageMessage? StorageMessage { get; init; }
        /// <summary>
        /// Carried as an opaque string; the archive discovery, for one, writes a serialized object
        /// holding an ArchivePath into ObjectInformation's field of the same name.
        /// </summary>
        public string ObjectStorageMetadata { get; init; } = string.Empty;
        public string ObjectPath { get; init; } = string.Empty;
        public long ObjectSize { get; init; }
    }

    public class RequestDeleteFilesRemediationEvent
    {
        public required ScanCompositeBase.ScanComposite Scan { get; init; }
    }

    public class EnumerateRepositoryReferencesEvent
    {
        public string RepositoryId { get; init; } = string.Empty;
        /// <summary>
        /// ReferenceSearchHelper.SearchAndPaginate takes a search and a pagination of this shape;
        /// there, a null or empty search keeps every reference, and a null pagination returns all
        /// matches.
        /// </summary>
        public string? Search { get; init; }
        public Pagination? Pagination { get; init; }
    }
}

namespace Mddso.Common.Events.Discovery
{
    public enum DiscoveryMode
    {
        Storage,
        Directory,
        Object,
        MultipleArchiveProcessing
    }

    public enum DiscoveryRequestFinishedState
    {
        Success,
        Failed,
        Overriden
    }

    public class ScanMessage
    {
        public string Id { get; init; } = string.Empty;
    }

    public class DiscoveryInformation
    {
        public ProtocolType StorageProtocolType { get; init; }
        public DiscoveryMode DiscoveryMode { get; init; }
    }

    /// <summary>
    /// Code holding a DiscoveryInformation must test for this subtype to reach DirectoryDetails.
    /// </summary>
    public class DirectoryDiscoveryInformation : DiscoveryInformation
    {
        /// <summary>
        /// The directory to discover, as JSON.
        /// </summary>
        public string? DirectoryDetails { get; init; }
    }

    public class DiscoveryData
    {
        public required ScanMessage ScanMessage { get; init; }
        public required DiscoveryStorageMessage StorageMessage { get; init; }
        public StorageSpecificDiscoveryData? StorageSpecificDiscoveryData { get; init; }
        public required DiscoveryInformation DiscoveryInformation { get; init; }
    }

    /// <summary>
    /// State is fixed once through the primary constructor, while the list stays mutable so callers
    /// can add results afterwards.
    /// </summary>
    public class DiscoveryRequestFinishedInformation(DiscoveryRequestFinishedState state)
    {
        public DiscoveryRequestFinishedState State { get; } = state;
        /// <summary>
        /// Starts as an empty list, so callers can add or enumerate without a null check.
        /// </summary>
        public List<ObjectDiscoveryFinishedEvent> DiscoveredObjects { get; init; } = [];
    }

    public class ObjectDiscoveryFinishedEvent
    {
        public string TenantId { get; init; } = string.Empty;
        public string ScanId { get; init; } = string.Empty;
        public required ObjectInformation ObjectInformation { get; init; }
        public ObjectDiscoveryType ObjectDiscoveryType { get; init; }
        /// <summary>
        /// Required, so every finished event says how its object is downloaded; archive discovery
        /// gives each extracted file the whole archive's download information.
        /// </summary>
        public required DownloadObjectInformation DownloadObjectInformation { get; init; }
    }

    /// <summary>
    /// A storage as the platform keeps it.
    /// </summary>
    public class StorageMessage
    {
        public string Id { get; init; } = string.Empty;
        public string Name { get; init; } = string.Empty;
        public string? AccountId { get; init; }
        public StorageTypeMessage StorageType { get; init; } = new();
        /// <summary>
        /// May be null; DiscoveryHelperBase.GetStorageMessage then falls back to the account's
        /// credentials when AccountId is set, and yields null when neither exists.
        /// </summary>
        public CredentialsMessage? StorageCredentials { get; init; }
    }

    public class EnumerateStorageContentEvent
    {
        public string? Search { get; init; }
        public Pagination? Pagination { get; init; }
        /// <summary>
        /// The list of repositories to show first; RepositoryHelper.GetValidatedRepositories marks
        /// the entries it uses as shown, and then skips them on later pages.
        /// </summary>
        public List<PrioritizedRepositories>? PrioritizedRepositories { get; init; }
    }
}

namespace Mddso.Common.Events.Interfaces
{
    public interface IDiscovery
    {
        /// <summary>
        /// Receives both the discovery request and the scan's projection, which carries the
        /// repository id, reference and revision.
        /// </summary>
        Task<DiscoveryRequestFinishedInformation> StartDiscovery(DiscoveryData discoveryData,
            Mddso.Common.Data.Projections.ScanCompositeProjectionSql scanComposite, CancellationToken cancellationToken = default);
    }

    public interface IDiscoveryFactory
    {
        IDiscovery CreateDiscoveryStrategy(ScanTypeMessage scanType, DiscoveryInformation discoveryInformation);
    }
}
