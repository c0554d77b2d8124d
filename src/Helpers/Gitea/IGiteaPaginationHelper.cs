using Mddso.Common.Models.Pagination;
using Jalridex.Mddso.SourceCode.Clients.Gitea;
using Jalridex.Mddso.SourceCode.Models.Gitea;

namespace Jalridex.Mddso.SourceCode.Helpers.Gitea;

public interface IGiteaPaginationHelper
{
  /// <summary>
  /// Retrieves all repositories from Gitea API by iterating through all available pages
  /// based on the provided pagination mechanism of Gitea.
  /// </summary>
  /// <param name="client">Gitea client to use</param>
  /// <param name="search">Search for repositories</param>
  /// <param name="cancellationToken">Cancellation token</param>
  /// <returns>List of all repositories</returns>
  Task<List<GiteaRepo>> GetAllRepos(IGiteaClient client, string? search, CancellationToken cancellationToken);

  /// <summary>
  /// Retrieves a paginated list of Gitea repositories from the specified Gitea API endpoint.
  /// </summary>
  /// <param name="client">Gitea client to use</param>
  /// <param name="pagination"><see cref="PageBasedPagination"/> mechanism of Gitea based on page number</param>
  /// <param name="search">Search query for repositories</param>
  /// <param name="cancellationToken">Cancellation token</param>
  /// <returns>Gitea page containing repositories</returns>
  /// <exception cref="global::Mddso.Common.Exceptions.SourceCodeGuardException">Thrown when pagination configuration is invalid</exception>
  Task<GiteaPage?> GetReposPage(IGiteaClient client, PageBasedPagination pagination, string? search, CancellationToken cancellationToken);

  /// <summary>
  /// Retrieves and validates Gitea repositories that actually exist in Gitea instance
  /// based on the provided prioritized repositories. It will paginate through Gitea repositories
  /// using pagination mechanism of Gitea and will return the requested <see cref="ValidationResult{T}"/>.
  /// </summary>
  /// <param name="client">Gitea client to use</param>
  /// <param name="connectionName">Connection name</param>
  /// <param name="prioritizedRepositories">The prioritized repositories to validate.</param>
  /// <param name="requestedItems">The number of requested validated items.</param>
  /// <param name="cancellationToken">Cancellation token.</param>
  /// <returns>
  /// Returns a <see cref="ValidationResult{T}"/> of <see cref="GiteaRepository"/> if the requested amount of validated
  /// items is reached. Otherwise returns null.
  /// </returns>
  Task<ValidationResult<GiteaRepository>?> GetValidatedScannedRepositories(IGiteaClient client, string connectionName, List<PrioritizedRepositories> prioritizedRepositories, ushort requestedItems, CancellationToken cancellationToken);
  
  /// <summary>
  /// Determines whether the specified cursor represents the last page based on the specified Gitea instance.
  /// </summary>
  /// <param name="client">Gitea client to use</param>
  /// <param name="cursor">Cursor value to check</param>
  /// <param name="cancellationToken">Cancellation token</param>
  /// <returns>True if the cursor represents the last page, otherwise false</returns>
  Task<bool> IsLastPage(IGiteaClient client, int cursor, CancellationToken cancellationToken);
}
