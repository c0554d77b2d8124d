/*
 * Event-bus contracts: the result envelope that RPC responses inherit, with its three outcomes,
 * and the tenant provider. They also include the storage vendor types, a cached read-by-id
 * provider, and the account record whose credentials JSON DiscoveryHelperBase deserializes.
 */
namespace jalridex.mdss.eventbus.common
{
    public class RpcResponse
    {
        public enum ResultType
        {
            Success,
            Failure,
            Error
        }

        public ResultType Result { get; set; }
        public string? ResponseMessage { get; set; }
        public string? ResponseKey { get; set; }
    }

    public interface IEventBusTenantProvider
    {
        string TenantId { get; }
        string GetTenantId();
    }
}

namespace jalridex.mdss.core.infrastructure
{
    public enum StorageVendorType
    {
        Github,
        Gitlab,
        Bitbucket
    }

    public interface IReadCachedProvider<T>
    {
        /// <summary>
        /// The result is nullable; DiscoveryHelperBase treats a null account as missing
        /// credentials.
        /// </summary>
        Task<T?> GetById(string id, CancellationToken cancellationToken);
    }

    public class AccountDto
    {
        /// <summary>
        /// The account's credentials as JSON.
        /// </summary>
        public string? Credentials { get; init; }
    }
}
