using Mddso.Common.Models;
using Mddso.Common.Services.Interfaces.ServiceSpecific;

namespace Jalridex.Mddso.SourceCode.Helpers;

/// <summary>
/// Methods for handling repository names and URLs, such as converting between identifiers and URLs. Implementations are expected to handle protocol-specific logic for URL construction and name handling.
/// </summary>
public interface IRepositoryNameHelper
{
    /// <summary>
    /// Returns null when no URL can be built for the protocol or identifier.
    /// </summary>
    Task<string?> GetRepositoryUrlFromId(ProtocolType protocolType, CredentialsMessage credentialsMessage, string repositoryId);
}
