/*
 * Bitbucket discovery storage message whose constructor fills every required member and fixes the
 * storage type to Bitbucket.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text.Json.Serialization;
using Mddso.Common.Events;
using Mddso.Common.Models;

namespace Jalridex.Mddso.SourceCode.Models.Bitbucket;

[Serializable]
internal sealed class BitbucketDiscoveryStorageMessage : DiscoveryStorageMessage
{
    /// <summary>
    /// Lets callers use this constructor without also setting the required properties in an object
    /// initializer.
    /// </summary>
    [SetsRequiredMembers]
    public BitbucketDiscoveryStorageMessage(
        string name,
        SourceMessage source,
        BitbucketCredentialsMessage bitBucketCredentials)
    {
        Name = name;
        StorageType = new StorageTypeMessage(ProtocolType.Bitbucket);
        BitbucketSource = source;
        BitbucketCredentials = bitBucketCredentials;
    }

    /// <summary>
    /// Serialized under the generic names "Source" and "StorageCredentials".
    /// </summary>
    [JsonPropertyName("Source")]
    public required SourceMessage BitbucketSource { get; init; }

    [JsonPropertyName("StorageCredentials")]
    public required BitbucketCredentialsMessage BitbucketCredentials { get; init; }
}
