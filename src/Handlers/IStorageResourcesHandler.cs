/*
 * Enumerates storage resources from credentials given as raw JSON, with the credentials type and
 * protocol passed separately.
 */
using System.Text.Json.Nodes;
using Mddso.Common.Models;
using Mddso.Common.RpcResponses;

namespace Jalridex.Mddso.SourceCode.Handlers;

public interface IStorageResourcesHandler
{
    Task<EnumerateStorageResourcesResponse> GetStorageResources(JsonNode storageCredentials, Type credentialsType, ProtocolType protocolType, CancellationToken cancellationToken);
}
