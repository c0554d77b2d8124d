/*
 * Carries a GitHub source and its credentials in a discovery storage message. The constructor sets
 * them with the name and an Unknown protocol type, and they serialize under the generic Source and
 * StorageCredentials keys.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text.Json.Serialization;

using Mddso.Common.Events;
using Mddso.Common.Models;

namespace Jalridex.Mddso.SourceCode.Models.GitHub;

[Serializable]
internal sealed class GitHubDiscoveryStorageMessage : DiscoveryStorageMessage
{
    /// <summary>
    /// Lets callers use this constructor without an object initializer for the required members.
    /// </summary>
    [SetsRequiredMembers]
    public GitHubDiscoveryStorageMessage(string name, SourceMessage gitHubSource, GitHubCredentialsMessage gitHubCredentials)
    {
        Name = name;
        StorageType = new StorageTypeMessage
        {
            ProtocolType = global::Mddso.Common.Models.ProtocolType.Unknown
        };
        GitHubSource = gitHubSource;
        GitHubCredentials = gitHubCredentials;
    }

    [JsonPropertyName("Source")]
    public required SourceMessage GitHubSource { get; init; }

    [JsonPropertyName("StorageCredentials")]
    public required GitHubCredentialsMessage GitHubCredentials { get; init; }
}
