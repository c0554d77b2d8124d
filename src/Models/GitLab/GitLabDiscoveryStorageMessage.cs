using System;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json.Serialization;
using Mddso.Common.Events;
using Mddso.Common.Models;

namespace Jalridex.Mddso.SourceCode.Models.GitLab;

/// <summary>
/// This message should be sent by the client when they
/// want to discover the contents of a GitLab resource
/// </summary>
[Serializable]
public class GitLabDiscoveryStorageMessage : DiscoveryStorageMessage
{
    /// <summary>
    /// SetsRequiredMembers lets callers use this constructor without an object initializer, since
    /// it assigns Source and GitLabCredentials itself.
    /// </summary>
    [SetsRequiredMembers]
    public GitLabDiscoveryStorageMessage(string name, SourceMessage source, GitLabCredentialsMessage gitLabCredentials)
    {
        Name = name;
        // The storage type is always fixed to GitLab here, whatever the caller passes.
        StorageType = new StorageTypeMessage(ProtocolType.GitLab);
        Source = source;
        GitLabCredentials = gitLabCredentials;
    }

    [JsonPropertyName("Source")] public required SourceMessage Source { get; init; }

    /// <summary>
    /// Serialized under the shared "StorageCredentials" name, not the property name.
    /// </summary>
    [JsonPropertyName("StorageCredentials")]
    public required GitLabCredentialsMessage GitLabCredentials { get; init; }
}
