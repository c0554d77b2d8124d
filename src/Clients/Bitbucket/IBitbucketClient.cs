using Mddso.Common.Services.Interfaces;
using Jalridex.Mddso.SourceCode.Models.Bitbucket;

namespace Jalridex.Mddso.SourceCode.Clients.Bitbucket;

public enum BitbucketClientType
{
    Cloud,
    DataCenter
}

/// <summary>
/// What Bitbucket Cloud and Data Center clients both offer; repository ids are the base64 form of
/// "workspace/slug" (Cloud) or "projects|users/owner/slug" (Data Center).
/// </summary>
public interface IBitbucketClient
{
    BitbucketClientType ClientType { get; }

    /// <summary>
    /// The scheme of the client's Authorization header, for downloads made outside the client.
    /// </summary>
    string GetScheme();

    /// <summary>
    /// The parameter of the client's Authorization header.
    /// </summary>
    string GetCredential();

    IBitbucketIdentity GetIdentity(string repositoryId, bool decoded = false);

    string GetRepositoryDownloadLink(string ownerFilter, string repositorySlug, string reference, ArchiveType archiveType);

    Task UpdateFile(string ownerFilter, string repositorySlug, string path, string branch, MultipartFormDataContent contentData, CancellationToken cancellationToken = default);

    Task<string> GetLatestCommitForFile(string ownerFilter, string repositorySlug, string filePath, string branch, CancellationToken cancellationToken = default);

    Task<List<BitbucketClientRepositoryContent>> GetAllContentsByRef(string ownerFilter, string repositorySlug, string path, string? referenceName = null, CancellationToken cancellationToken = default);

    Task<List<BitbucketClientRepositoryContent>> GetAllFilesAndInfo(string ownerFilter, string repositorySlug, string? referenceName, CancellationToken cancellationToken = default);
}
