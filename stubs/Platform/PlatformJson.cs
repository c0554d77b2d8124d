// Stand-in for the product's platform (its event bus, its database and the services that send
// this one work), which cannot be had here. Not part of the product.
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using Mddso.Common.Events.Discovery;
using Mddso.Common.Models;
using Mddso.Common.Services.Interfaces.ServiceSpecific;

namespace Mddso.Platform;

/// <summary>
/// How the platform reads and writes JSON: camelCase (read case-insensitively), enums by name.
/// Credentials in a body are read by the service's ICredentialsDeserializer for the protocol of
/// the call.
/// </summary>
internal static class PlatformJson
{
    public static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter() }
    };

    public static JsonSerializerOptions For(ProtocolType? protocolType, ICredentialsDeserializer? credentialsDeserializer) =>
        new(Options) { Converters = { new CredentialsConverter(protocolType, credentialsDeserializer) } };

    public static T Read<T>(JsonNode? node, JsonSerializerOptions options, string name) =>
        (node ?? throw new JsonException($"'{name}' is required.")).Deserialize<T>(options)
        ?? throw new JsonException($"'{name}' is required.");

    /// <summary>
    /// The service's StorageMessage subtype for a protocol, found by its name ({Protocol}StorageMessage,
    /// as the service's equality comparers expect it); StorageMessage itself when there is none.
    /// </summary>
    public static Type StorageMessageType(ProtocolType protocolType) =>
        AppDomain.CurrentDomain.GetAssemblies()
            .Where(assembly => !assembly.IsDynamic)
            .SelectMany(assembly =>
            {
                try
                {
                    return assembly.GetTypes();
                }
                catch (System.Reflection.ReflectionTypeLoadException ex)
                {
                    return ex.Types.OfType<Type>().ToArray();
                }
            })
            .FirstOrDefault(type => type is { IsAbstract: false } && typeof(StorageMessage).IsAssignableFrom(type)
                                    && type.Name.Equals(protocolType + nameof(StorageMessage), StringComparison.OrdinalIgnoreCase))
        ?? typeof(StorageMessage);

    private sealed class CredentialsConverter(ProtocolType? protocolType, ICredentialsDeserializer? credentialsDeserializer)
        : JsonConverter<CredentialsMessage>
    {
        public override CredentialsMessage? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            var json = JsonNode.Parse(ref reader)?.ToJsonString();
            if (json is null)
            {
                return null;
            }

            if (protocolType is not { } protocol || credentialsDeserializer is null)
            {
                throw new JsonException("Credentials can be read only on a call for a protocol the service deserializes.");
            }

            return credentialsDeserializer.TryDeserializeCredentials(json, protocol, out var credentials)
                ? credentials
                : throw new JsonException($"The credentials do not fit protocol {protocol}.");
        }

        /// <summary>
        /// These options only read bodies; the platform writes with Options.
        /// </summary>
        public override void Write(Utf8JsonWriter writer, CredentialsMessage value, JsonSerializerOptions options) =>
            throw new NotSupportedException();
    }
}
