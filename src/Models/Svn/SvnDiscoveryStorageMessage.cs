/*
 * Storage message for SVN discovery whose constructor fills every required member and fixes
 * StorageType to the SVN protocol; SetsRequiredMembers lets callers build it without an object
 * initializer. In JSON the credentials appear under StorageCredentials.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text.Json.Serialization;
using Mddso.Common.Events;
using Mddso.Common.Models;

namespace Jalridex.Mddso.SourceCode.Models.Svn;

[Serializable]
public class SvnDiscoveryStorageMessage : DiscoveryStorageMessage
{
    [SetsRequiredMembers]
    public SvnDiscoveryStorageMessage(string name, string repositoryName, SourceMessage source, SvnCredentialsMessage svnCredentials)
    {
        Name = name;
        RepositoryName = repositoryName;
        StorageType = new StorageTypeMessage(ProtocolType.Svn);
        Source = source;
        SvnCredentials = svnCredentials;
    }

    [JsonPropertyName("RepositoryName")]
    public required string RepositoryName { get; init; }

    [JsonPropertyName("Source")]
    public required SourceMessage Source { get; init; }

    [JsonPropertyName("StorageCredentials")]
    public required SvnCredentialsMessage SvnCredentials { get; init; }
}
