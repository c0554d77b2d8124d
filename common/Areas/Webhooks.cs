using jalridex.mdss.core.infrastructure;
using jalridex.mdss.eventbus.common;

namespace Mddso.Common.Events.WebHooks
{
    /// <summary>
    /// The hosts whose webhooks the platform forwards.
    /// </summary>
    public enum VendorType
    {
        Github,
        Gitlab,
        Bitbucket
    }

    /// <summary>
    /// What a scan that a webhook starts looks at.
    /// </summary>
    public enum StorageContentType
    {
        Files
    }

    public class WebhookUserInfo
    {
        public string? UserName { get; init; }
    }

    /// <summary>
    /// A webhook the platform received for a storage; the service reads which repository and
    /// reference to scan from its payload.
    /// </summary>
    public class ExtractScanMetadataRequest
    {
        public StorageVendorType StorageVendor { get; init; }

        /// <summary>
        /// The webhook's body as the host sent it (JSON).
        /// </summary>
        public string Payload { get; init; } = string.Empty;

        public string StorageName { get; init; } = string.Empty;
        public WebhookUserInfo? UserInfo { get; init; }
    }

    public class ExtractScanMetadataResponse : RpcResponse
    {
        public string? RepositoryId { get; init; }
        public string? RepositoryName { get; init; }
        public string? ReferenceName { get; init; }
        public string? ScanTargetPath { get; init; }
        public string? Username { get; init; }
        public StorageContentType StorageType { get; init; }
    }

    public class GetWebhookEventTypesRequest
    {
        public VendorType StorageVendor { get; init; }
    }

    public class GetWebhookEventTypesResponse : RpcResponse
    {
        public List<string> SupportedEvents { get; init; } = [];
    }
}
