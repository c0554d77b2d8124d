/*
 * Plain data shapes with no logic of their own. They cover a scan as discovery reads it
 * (repository id, reference and revision), a nested scan composite with a storage id and extension
 * properties, and the cross-domain bundle transfer types. Those types are a transmission event,
 * side and global configs, and a log context. The file also holds the storage-credentials and
 * transfer-progress contracts. Values are set through init-only setters, and
 * CrossDomainBundleContext's required members must all be given when it is constructed.
 */
using Mddso.Common.Models;

namespace Mddso.Common.Data.Projections
{
    /// <summary>
    /// A scan with its extension columns, as the discovery reads it.
    /// </summary>
    public class ScanCompositeProjectionSql
    {
        public string Id { get; init; } = string.Empty;
        public string? RepositoryId { get; init; }
        public string? RepositoryReference { get; init; }
        public string? RepositoryRevision { get; init; }
    }
}

namespace Mddso.Common.Data.Composites
{
    public class ScanCompositeBase
    {
        /// <summary>
        /// ScanComposite is nested, so callers name it ScanCompositeBase.ScanComposite, as
        /// RequestDeleteFilesRemediationEvent does for its Scan.
        /// </summary>
        public class ScanComposite
        {
            public string Id { get; init; } = string.Empty;
            public string? StorageId { get; init; }
            public Projections.AdditionalProperties? ScanExtProps { get; init; }
        }
    }
}

namespace Mddso.Common.Services.Classes
{
    public enum PushBehaviour
    {
        OriginalBranch,
        Branch
    }

    public enum CrossDomainLogStep
    {
        BundleCreation
    }

    public class CrossDomainTransmissionEvent
    {
        public ProtocolType ProtocolType { get; init; }
        public string RepositoryName { get; init; } = string.Empty;
        public string Reference { get; init; } = string.Empty;
        public string TransmissionId { get; init; } = string.Empty;
    }

    public class CrossDomainHighsideConfig
    {
        public string StorageId { get; init; } = string.Empty;
    }

    public class CrossDomainGlobalConfig
    {
        public PushBehaviour PushBehaviour { get; init; }
    }

    /// <summary>
    /// A repository bundle received from another domain, with where it goes.
    /// </summary>
    public class CrossDomainBundleContext
    {
        /// <summary>
        /// All four members are required, so a bundle context cannot be built without its event,
        /// both configs and the bundle path.
        /// </summary>
        public required CrossDomainTransmissionEvent Event { get; init; }
        public required CrossDomainHighsideConfig HighsideConfig { get; init; }
        public required CrossDomainGlobalConfig GlobalConfig { get; init; }
        public required string BundlePath { get; init; }
    }

    public class CrossDomainLogContext
    {
        public string TransmissionId { get; init; } = string.Empty;
    }

    public interface IStorageClient
    {
        /// <summary>
        /// The result is nullable, so a caller must handle a storage for which no credentials come
        /// back.
        /// </summary>
        Task<string?> GetStorageCredentials(string storageId, CancellationToken cancellationToken);
    }

    public interface ICrossDomainTransferTracker
    {
        /// <summary>
        /// CrossDomainLogStep has a single member, BundleCreation, so that is the only step this
        /// can log.
        /// </summary>
        Task LogOngoing(CrossDomainLogContext context, CrossDomainLogStep step, CancellationToken cancellationToken);
        /// <summary>
        /// Progress is reported as done against total bytes, both long, so transfers past the int
        /// range still report correctly.
        /// </summary>
        Task UpdateCloneProgress(string transmissionId, long bytesDone, long bytesTotal, CancellationToken cancellationToken);
    }
}
