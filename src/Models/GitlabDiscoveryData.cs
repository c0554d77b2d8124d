/*
 * Carries what GitLab discovery needs for one repository: its id and reference, the storage
 * message with GitLab credentials, and the directory details.
 */
using Jalridex.Mddso.SourceCode.Models.GitLab;

namespace Jalridex.Mddso.SourceCode.Models;

public class GitlabDiscoveryData
{
    public required string RepositoryId { get; init; }
    public required string Reference { get; init; }
    public required SourceCodeDiscoveryStorageMessage<GitLabCredentialsMessage> StorageMessage { get; init; }

    public required GitLabDirectoryDetails GitLabDirectoryDetails { get; init; }
}
