using Microsoft.Extensions.Logging;
using Mddso.Common.Extensions;
using Mddso.Common.Models.Pagination;
using Jalridex.Mddso.SourceCode.Constants;
using Jalridex.Mddso.SourceCode.Helpers;
using Jalridex.Mddso.SourceCode.Models.Svn;

namespace Jalridex.Mddso.SourceCode.Helpers.Svn;

public interface ISvnPaginationHelper
{
    /// <summary>
    /// Turns the top-level entries into repositories, and may query the server for each one.
    /// </summary>
    Task<List<SvnRepository>> GetRepositories(List<SvnFile> repositoryFiles, string connectionName,
        SvnCredentialsMessage credentials,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Filters a list that is already loaded, with no further server calls.
    /// </summary>
    List<SvnRepository> GetSearchRepositories(List<SvnRepository> allRepositories, string search);
    
    /// <summary>
    /// Parses SVN WebDAV MULTI-STATUS XML response and extracts file information.
    /// </summary>
    /// <param name="xmlContent">The XML content from the SVN response.</param>
    /// <param name="requestedPath">The requested path to extract file information from.</param>
    /// <param name="exitAtFirstFileFound">If true, stops parsing and returns as soon as the first file is detected.</param>
    /// <returns>List of SVN files extracted from the response.</returns>
    List<SvnFile> ParseSvnFilesFromMultiStatusResponse(string xmlContent, string requestedPath, bool exitAtFirstFileFound = false);

    /// <summary>
    /// Retrieves and validates SVN repositories that actually exist in SVN server
    /// based on the provided prioritized repositories. It will paginate through SVN repositories
    /// using pagination mechanism of SVN and will return the requested <see cref="ValidationResult{T}"/>.
    /// 
    /// The SVN repositories are validated one by one until the requested number of items is reached.
    /// </summary>
    /// <param name="prioritizedRepositories">The prioritized repositories to validate.</param>
    /// <param name="requestedNumberOfItems">The number of requested validated items.</param>
    /// <param name="credentials"><see cref="SvnCredentialsMessage" /> to authenticate with SVN server</param>
    /// <param name="connectionName">Connection name</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>
    /// Returns a <see cref="ValidationResult{T}"/> of <see cref="SvnRepository"/> if the requested amount of validated
    /// items is reached. Otherwise returns an empty list.
    /// </returns>
    Task<ValidationResult<SvnRepository>> GetValidatedScannedRepositories(List<PrioritizedRepositories> prioritizedRepositories,
        ushort requestedNumberOfItems, SvnCredentialsMessage credentials, string connectionName, CancellationToken cancellationToken);
}
