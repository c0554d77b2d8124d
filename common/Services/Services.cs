/*
 * Service-wide contracts: environment flags, RPC response types, and the storage event-bus
 * service, to which each service subscribes handlers per protocol or vendor type. There are also
 * capability and equality contracts and the strategy interfaces each protocol implements for
 * enumeration, workspace listing, connection tests and file transfer. Credentials are an abstract
 * record whose subtypes each protocol supplies. CredentialsDeserializerBase reads JSON into the
 * subtype a protocol maps to, and CredentialsMessageJsonConverter writes any subtype under its
 * polymorphic base so that its discriminator is kept.
 */
using System.Collections.Immutable;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using jalridex.mdss.eventbus.common;
using Mddso.Common.Data.Projections;
using Mddso.Common.Events;
using Mddso.Common.Events.Discovery;
using Mddso.Common.Mediator.Integrations.Discovery.EnumerateReferences;
using Mddso.Common.Models;
using Mddso.Common.Models.Pagination;
using Mddso.Common.RpcResponses;
using Mddso.Common.Services.Classes;
using Mddso.Common.Services.Interfaces.ServiceSpecific.Strategies;
using Microsoft.Extensions.Logging;

namespace Mddso.Common
{
    public interface IHttpClientProvider
    {
        HttpClient GetHttpClient();
    }
}

namespace Mddso.Common.Classes
{
    /// <summary>
    /// Settings every service of the platform reads from its environment.
    /// </summary>
    public static class CommonEnvironmentVariables
    {
        public static bool IsSslCertificateValidationIgnored => IsTrue("IGNORE_SSL_CERTIFICATE_VALIDATION");

        public static bool IsCrossDomainCopyEntireGitCommitHistoryEnabled => IsTrue("CROSS_DOMAIN_COPY_ENTIRE_GIT_COMMIT_HISTORY");

        /// <summary>
        /// True only when the variable parses as a boolean true, in any letter case; unset, "1" or
        /// "yes" read as false. Every property read queries the environment again.
        /// </summary>
        private static bool IsTrue(string name) =>
            bool.TryParse(Environment.GetEnvironmentVariable(name), out var value) && value;
    }
}

namespace Mddso.Common.Telemetry
{
    public interface ITelemetryBootstrapper
    {
        Task StartAsync(CancellationToken cancellationToken);
    }
}

namespace Mddso.Common.RpcResponses
{
    public class EnumerateStorageResourcesResponse : RpcResponse
    {
        public IEnumerable<string> Resources { get; set; } = [];
    }

    public class EnumerateStorageContentRpcResponse : RpcResponse
    {
        public JsonObject? Content { get; set; }
    }

    public class EnumerateRepositoryReferenceResponse : RpcResponse
    {
        public IEnumerable<string> References { get; init; } = [];
        /// <summary>
        /// Can be larger than the number of References when the list is paged; SearchAndPaginate's
        /// total is one such count.
        /// </summary>
        public uint TotalReferences { get; init; }
        public string? DefaultReference { get; init; }
    }

    public class PaginationRpcResponse : RpcResponse
    {
        /// <summary>
        /// CreateNextPagination returns null for a last page, so a null here can mean no further
        /// page.
        /// </summary>
        public Pagination? Pagination { get; init; }
        public List<PrioritizedRepositories>? PrioritizedRepositories { get; init; }
    }

    public class GenerateObjectDownloadInformationRpcResponse : RpcResponse
    {
        public jalridex.mdcs.common.DownloadObjectInformation? DownloadObjectInformation { get; init; }
    }
}

namespace Mddso.Common.Services.Interfaces
{
    public enum ArchiveType
    {
        Zip,
        TarGz
    }

    public interface IStorageEventBusService
    {
        /// <summary>
        /// Handlers are subscribed per protocol type, so each service registers only for the
        /// protocols it serves.
        /// </summary>
        Task SubscribeToRequestDownloadObjectInformationRpcEvent(
            Func<GenerateDownloadObjectInformationRpcEvent, CancellationToken, Task<GenerateObjectDownloadInformationRpcResponse>> handler,
            ProtocolType protocolType, CancellationToken cancellationToken);

        Task SubscribeToRequestDeleteFilesRemediationEvent(
            Func<RequestDeleteFilesRemediationEvent, CancellationToken, Task> handler,
            ProtocolType protocolType, CancellationToken cancellationToken);

        Task PublishObjectDiscoveryFinishedEvent(ObjectDiscoveryFinishedEvent objectDiscoveryFinishedEvent, CancellationToken cancellationToken);

        Task SubscribeToExtractScanMetadataRequestEvent(
            Func<Events.WebHooks.ExtractScanMetadataRequest, CancellationToken, Task<Events.WebHooks.ExtractScanMetadataResponse>> handler,
            Events.WebHooks.VendorType vendorType, CancellationToken cancellationToken);

        Task SubscribeToGetWebhookEventTypesRequestEvent(
            Func<Events.WebHooks.GetWebhookEventTypesRequest, CancellationToken, Task<Events.WebHooks.GetWebhookEventTypesResponse>> handler,
            Events.WebHooks.VendorType vendorType, CancellationToken cancellationToken);

        /// <summary>
        /// Sends a request to the platform and waits for its answer.
        /// </summary>
        Task<TResponse> PublishRpc<TRequest, TResponse>(TRequest request, CancellationToken cancellationToken);

        /// <summary>
        /// The scanner's detailed result of a record (a repository at a revision).
        /// </summary>
        Task<DetailedScanResultResponse> GetDetailedScanResult(string tenantId, string? repoNativeId, string? recordRevisionId,
            string? containerName, bool onlyFindings);
    }

    public interface IServiceCapabilityResolver
    {
        List<ServiceCapability> GetSupportedCapabilities();
        List<ProtocolType> GetSupportedProtocolTypes();
    }

    public interface IServiceEqualityComparer
    {
        bool HasSameLocation(StorageMessage storage, IEnumerable<StorageMessage> sameVendorTypeStorages);
    }

    public interface IObjectDownloader
    {
        Task<jalridex.mdcs.common.StreamDownloadResult> DownloadObjectAsync(jalridex.mdcs.common.DownloadObjectInformation downloadObjectInformation, CancellationToken cancellationToken);
    }
}

namespace Mddso.Common.Services.Interfaces.ServiceSpecific
{
    public enum CredentialsType
    {
        /// <summary>
        /// Explicit values start at 1, so a default of 0 matches no named type.
        /// </summary>
        PersonalToken = 1,
        GitHubApp = 2,
        BasicAuth = 3,
        Bitbucket_Cloud = 4,
        Bitbucket_DataCenter = 5
    }

    /// <summary>
    /// The credentials of a storage; each protocol reads its own subtype from JSON. Written as the
    /// base type (a storage's StorageCredentials), they are written as their protocol's type.
    /// </summary>
    [JsonConverter(typeof(CredentialsMessageJsonConverter))]
    public abstract record CredentialsMessage
    {
        /// <summary>
        /// Subtypes pass their type to this constructor, so every instance carries one.
        /// </summary>
        protected CredentialsMessage(CredentialsType credentialsType) => CredentialsType = credentialsType;

        /// <summary>
        /// Written by the subtypes' type discriminator, so not as a property of its own.
        /// </summary>
        [JsonIgnore]
        public CredentialsType CredentialsType { get; init; }
    }

    /// <summary>
    /// Writes credentials declared as CredentialsMessage as their protocol's polymorphic type (the
    /// nearest base with [JsonPolymorphic]), so the JSON carries the values and the
    /// CredentialsType discriminator that reading them back as that type needs. Only a protocol
    /// knows which type to read, so reading the base type is refused, as for any abstract type.
    /// </summary>
    public sealed class CredentialsMessageJsonConverter : JsonConverter<CredentialsMessage>
    {
        /// <summary>
        /// Throws for any input: the base type never says which protocol's subtype to build.
        /// CredentialsDeserializerBase instead reads the concrete type mapped to the protocol.
        /// </summary>
        public override CredentialsMessage Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) =>
            throw new NotSupportedException($"{nameof(CredentialsMessage)} is abstract; read the credentials as their protocol's type.");

        public override void Write(Utf8JsonWriter writer, CredentialsMessage value, JsonSerializerOptions options)
        {
            // Walks up from the runtime type, stopping before CredentialsMessage, and takes the
            // first class that declares [JsonPolymorphic] itself. For example, a subtype C of
            // polymorphic base P serializes as P, writing P's discriminator. With no such base,
            // the runtime type is used and no discriminator is written.
            var type = value.GetType();
            for (var candidate = type; candidate is not null && candidate != typeof(CredentialsMessage); candidate = candidate.BaseType)
            {
                if (candidate.IsDefined(typeof(JsonPolymorphicAttribute), inherit: false))
                {
                    type = candidate;
                    break;
                }
            }

            // JsonConverter<T> handles only T exactly, so serializing as the chosen subtype does
            // not re-enter this converter.
            JsonSerializer.Serialize(writer, value, type, options);
        }
    }

    public interface ICredentialsDeserializer
    {
        bool TryDeserializeCredentials(string json, ProtocolType protocolType, out CredentialsMessage? credentials);
    }

    /// <summary>
    /// Reads a storage's credentials JSON as the message type the service maps its protocol to.
    /// </summary>
    public abstract class CredentialsDeserializerBase(ILogger logger) : ICredentialsDeserializer
    {
        /// <summary>
        /// Each service maps its protocols to concrete credentials types; a protocol missing from
        /// the map is logged and reported as false.
        /// </summary>
        protected abstract ImmutableDictionary<ProtocolType, Type> ProtocolTypeToCredentialsMessageTypeMap { get; }

        public bool TryDeserializeCredentials(string json, ProtocolType protocolType, out CredentialsMessage? credentials)
        {
            credentials = null;
            if (!ProtocolTypeToCredentialsMessageTypeMap.TryGetValue(protocolType, out var type))
            {
                logger.LogError("No credentials type is known for protocol {ProtocolType}", protocolType);
                return false;
            }

            try
            {
                // Gives null when the mapped type is not a CredentialsMessage or the JSON is the
                // literal null. Malformed JSON, and unsupported or invalid types, are logged
                // rather than thrown; any other exception propagates.
                credentials = JsonSerializer.Deserialize(json, type, Helpers.JsonSerializerHelper.CaseInsensitiveSerializerOptions) as CredentialsMessage;
            }
            catch (Exception ex) when (ex is JsonException or NotSupportedException or ArgumentException)
            {
                logger.LogError(ex, "Credentials do not fit {CredentialsType}", type.Name);
            }

            // True only for a non-null CredentialsMessage; on every false return, credentials is
            // null.
            return credentials is not null;
        }
    }

    public class GenericStorage
    {
        public string Name { get; init; } = string.Empty;
    }

    public interface IStorageSpecificDiscoveryDataFactory
    {
        StorageSpecificDiscoveryData CreateStorageSpecificDiscoveryData(ProtocolType protocolType,
            ScanCompositeProjectionSql scanComposite, DiscoveryInformation discoveryInformation);
    }

    public interface IBundleImportStrategy
    {
        Task Import(CrossDomainBundleContext context, CancellationToken cancellationToken = default);
    }
}

namespace Mddso.Common.Services.Interfaces.ServiceSpecific.Strategies
{
    /// <summary>
    /// Pairs a file's info with an open content stream and a Cleanup callback, which the holder
    /// awaits to release what produced the stream; nothing here runs it.
    /// </summary>
    public sealed class FileTransferResult(mddso.common.grpc.FileInfo info, Stream content, Func<Task> cleanup)
    {
        public mddso.common.grpc.FileInfo Info { get; } = info;
        public Stream Content { get; } = content;
        public Func<Task> Cleanup { get; } = cleanup;
    }

    public interface IFileTransferStrategy
    {
        /// <summary>
        /// chunkSize is the size the transfer is to be split into, passed straight to the strategy.
        /// </summary>
        Task<FileTransferResult> GetFileTransfer(mddso.common.grpc.FileDownloadRequest request, int chunkSize, CancellationToken cancellationToken);
    }

    public interface IEnumerateReferencesStrategy
    {
        Task<EnumerateRepositoryReferenceResponse> EnumerateReferences(EnumerateRepositositoryReferencesQueryRequest request,
            ServiceSpecific.CredentialsMessage credentials, CancellationToken cancellationToken);
    }

    public interface IEnumerateStorageContentStrategy
    {
        Task<EnumerateStorageContentRpcResponse> EnumerateStorageContent(StorageMessage storageMessage,
            EnumerateStorageContentEvent enumerateStorageContentEvent, ServiceSpecific.CredentialsMessage? credentials = null,
            CancellationToken cancellationToken = default);
    }

    public interface IEnumerateWorkspaceStrategy
    {
        /// <summary>
        /// Takes no cancellation token, unlike the other strategies; StrategyResolver picks the
        /// implementation by protocol.
        /// </summary>
        Task<EnumerateStorageResourcesResponse> EnumerateWorkspaces(ServiceSpecific.CredentialsMessage credentials);
    }

    public interface ITestConnectionStrategy
    {
        Task<TestConnectionCommandResponse> TestConnection(TestConnectionCommandRequest request, CancellationToken cancellationToken);
    }

    public class TestConnectionCommandRequest
    {
        public string? Service { get; init; }
        /// <summary>
        /// Nullable, so a test request can arrive without credentials and the strategy must handle
        /// that.
        /// </summary>
        public ServiceSpecific.CredentialsMessage? Credentials { get; init; }
    }

    public class TestConnectionCommandResponse : RpcResponse
    {
    }
}

namespace Mddso.Common.Services.Interfaces.StrategyResolvers
{
    public interface IEnumerateWorkspaceStrategyResolver
    {
        IEnumerateWorkspaceStrategy ResolveEnumerateWorkspaceStrategy(ProtocolType protocolType);
    }
}

namespace Mddso.Common.Mediator.Integrations.Discovery.EnumerateReferences
{
    public class EnumerateRepositositoryReferencesQueryRequest
    {
        public required EnumerateRepositoryReferencesEvent EnumerateRepositoryReferencesEvent { get; init; }
    }
}
