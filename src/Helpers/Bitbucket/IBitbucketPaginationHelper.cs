using Mddso.Common.Models.Pagination;
using Jalridex.Mddso.SourceCode.Models.Bitbucket;
using Jalridex.Mddso.SourceCode.Models.Bitbucket.Client;

namespace Jalridex.Mddso.SourceCode.Helpers.Bitbucket;

/// <summary>
/// Bitbucket-specific pagination helper interface defines operations related to
/// Bitbucket paging mechanism.
/// </summary>
public interface IBitbucketPaginationHelper
{
    /// <summary>
    /// Retrieves a specific page of Bitbucket repositories using <see cref="PageBasedPagination" /> based on provided parameters.
    /// </summary>
    /// <param name="pageBasedPagination"><see cref="PageBasedPagination" /></param>
    /// <param name="contentFilter">For exploring the contents of a repository</param>
    /// <param name="search">For searching repositories</param>
    /// <param name="cancellationToken"><see cref="CancellationToken" /></param>
    /// <returns>A page of Bitbucket repositories when it is successful or null when it fails to retrieve.</returns>
    Task<BitbucketClientPage> GetBitbucketClientPage(PageBasedPagination? pageBasedPagination = null, string? contentFilter = null, string? search = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// Retrieves and validates Bitbucket repositories that actually exist in Bitbucket platform
    /// based on the provided prioritized repositories. It will paginate through Bitbucket repositories
    /// using pagination mechanism of Bitbucket and will return the requested <see cref="ValidationResult{T}"/>.
    /// </summary>
    /// <param name="prioritizedRepositories">The prioritized repositories to validate.</param>
    /// <param name="requestedItems">The number of requested validated items.</param>
    /// <param name="workspace">The Bitbucket workspace name to filter and validate repositories.</param>
    /// <param name="cancellationToken">A token to cancel the operation.</param>
    /// <returns>
    /// Returns a <see cref="ValidationResult{T}"/> of <see cref="BitbucketClientRepository"/> if the requested amount of validated
    /// items is reached. Otherwise returns null.
    /// </returns>
    Task<ValidationResult<BitbucketClientRepository>> GetValidatedScannedRepositories(List<PrioritizedRepositories> prioritizedRepositories, ushort requestedItems, string? workspace, CancellationToken cancellationToken);

    /// <summary>
    /// Determines whether the specified cursor represents the last page based on the specified content filter.
    /// </summary>
    /// <param name="cursor">The cursor to check.</param>
    /// <param name="contentFilter">The content filter to use.</param>
    /// <param name="cancellationToken">A token to cancel the operation.</param>
    /// <returns>True if the cursor represents the last page, otherwise false.</returns>
    Task<bool> IsLastPage(int cursor, string? contentFilter, CancellationToken cancellationToken);

    /// <summary>
    /// Builds Bitbucket pagination information.
    /// </summary>
    /// <param name="cursor">The current next cursor value. If <c>null</c> pagination will include only pageSize else if <c>0</c>
    /// or any positive number pagination will include the current value in the resulting string.</param>
    /// <param name="pageSize">How many repositories to retrieve per page.</param>
    /// <returns>A <see cref="Pagination"/> object containing Bitbucket specific pagination strings.</returns>
    Pagination CreateBitbucketPagination(string? cursor, ushort pageSize);

    /// <summary>
    /// Extracts zero based <see cref="PageBasedPagination"/> information from the incoming Bitbucket
    /// pagination data parameters. Data parameters are typically comming from a Bitbucket HTTP response
    /// page object.
    /// </summary>
    /// <param name="offset">Offset data parameter</param>
    /// <param name="limit">Limit data parameter</param>
    /// <returns>A <see cref="PageBasedPagination"/> object containing the page, page_size and token data.</returns>
    PageBasedPagination GetPageBasedPagination(int offset, int limit);

    /// <summary>
    /// Maps a list of Bitbucket specific repositories to a list of generic <see cref="BitbucketRepository" />
    /// repositories.
    /// </summary>
    /// <param name="repositoriesList">List of Bitbucket repositories.</param>
    /// <returns>List of generic <see cref="BitbucketRepository" /> repositories.</returns>
    List<BitbucketRepository> BitbucketRepositoriesToDto(List<BitbucketClientRepository> repositoriesList);
}
