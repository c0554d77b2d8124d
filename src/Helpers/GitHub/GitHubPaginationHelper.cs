using Microsoft.Extensions.Logging;
using Mddso.Common.Extensions;
using Mddso.Common.Helpers;
using Mddso.Common.Models.Pagination;
using Octokit;
using Octokit.GraphQL;
using Jalridex.Mddso.SourceCode.Exceptions.GitHub;
using Jalridex.Mddso.SourceCode.Models.GitHub;
using Connection = Octokit.GraphQL.Connection;
using GitHubRepository = Jalridex.Mddso.SourceCode.Models.GitHub.GitHubRepository;

namespace Jalridex.Mddso.SourceCode.Helpers.GitHub;

/// <summary>
/// Pages through GitHub repositories over GraphQL, optionally filtering by name on the client side
/// because the query itself takes no search text.
/// </summary>
public sealed class GitHubPaginationHelper : IGitHubPaginationHelper
{
    private IGitHubQueryHelper gitHubQueryHelper;
    private ILogger<GitHubPaginationHelper> logger;
    
    /// <summary>
    /// Used as the page size when the caller passes none.
    /// </summary>
    private const ushort MaxPageSize = 100;
    
    public GitHubPaginationHelper(IGitHubQueryHelper gitHubQueryHelper, ILogger<GitHubPaginationHelper> logger)
    {
        this.gitHubQueryHelper = gitHubQueryHelper;
        this.logger = logger;
    }

    /// <summary>
    /// Asks for a single repository only to read the total count, and treats the caller's count as
    /// final when it matches that total.
    /// </summary>
    public async Task<bool> IsLastPage(Connection gitHubConnection, int totalRepositories, CancellationToken cancellationToken)
    {
        var page = await gitHubConnection.Run(gitHubQueryHelper.GetRepositoriesQuery(pageSize: 1), cancellationToken: cancellationToken);
        return page.TotalRepositories == totalRepositories;
    }

    /// <summary>
    /// With a search, a second one-repository query past the end cursor decides whether another
    /// page really has matches, so the caller is not sent to a page that comes back empty.
    /// </summary>
    public async Task<GitHubPage> GetGitHubPage(
        Connection gitHubConnection,
        string connectionName,
        string? search,
        ushort? pageSize = null,
        string? cursor = null,
        CancellationToken cancellationToken = default)
    {
        OctokitPage octokitPage = new()
        {
            HasNextPage = false,
            EndCursor = null,
            Repositories = []
        };
        // The list is created here so that later reassignment of octokitPage does not replace what
        // is returned as Repositories.
        var octokitRepositories = octokitPage.Repositories;
        if (search is not null)
        {
            octokitPage = await RunRepositoriesQuery(
                gitHubConnection,
                pageSize: pageSize,
                cursor: cursor,
                searchQuery: search,
                cancellationToken);
            // The page returned by the query keeps its own HasNextPage and EndCursor, which are
            // reported to the caller below.
            octokitRepositories.AddRange(octokitPage.Repositories);
            
            // if search is specified, there might be empty pages because some repositories 
            // might not have the specified search query, foe example branches. 
            // So we need to check additionaly if the next page is empty. If it is, then hasNextPage = false
            if (octokitPage.HasNextPage)
            {
                // get minimum page size, one repository, check if there are any repositories available
                var nextPage = await RunRepositoriesQuery(
                    gitHubConnection,
                    pageSize: 1,
                    cursor: octokitPage.EndCursor,
                    searchQuery: search,
                    cancellationToken);
                // Only an empty look-ahead clears HasNextPage; any match keeps it true.
                if (nextPage.Repositories.Count == 0)
                {
                    octokitPage.HasNextPage = false;
                }
            }
        }
        else
        {
            octokitPage = await RunRepositoriesQuery(
                gitHubConnection,
                pageSize: pageSize,
                cursor: cursor,
                searchQuery: null,
                cancellationToken);
            octokitRepositories.AddRange(octokitPage.Repositories);
        }
        
        return new GitHubPage()
        {
            HasNextPage = octokitPage.HasNextPage,
            EndCursor = octokitPage.EndCursor,
            Repositories = GetGitHubRepositories(octokitRepositories, connectionName)
        };
    }

    /// <summary>
    /// Calls the API to get the repositories, and stops convert the response into a list of repositories
    /// </summary>
    private async Task<OctokitPage> RunRepositoriesQuery(
        Connection gitHubConnection,
        ushort? pageSize,
        string? cursor,
        string? searchQuery,
        CancellationToken cancellationToken)
    {
        // Keeps querying until the requested count of matches is found, the API has no more pages,
        // or cancellation is requested.
        OctokitPage octokitPage = new()
        {
            HasNextPage = false,
            Repositories = []
        };
        
        var octokitRepositories = octokitPage.Repositories;
        var requestedPageSize = pageSize;
        do
        {
            // Each round asks only for the matches still missing, starting after the previous
            // round's end cursor.
            octokitPage = await gitHubConnection.Run(gitHubQueryHelper.GetRepositoriesQuery(pageSize: pageSize ?? MaxPageSize, cursor: cursor), cancellationToken: cancellationToken);
            octokitRepositories.AddRange(octokitPage.Repositories);
            
            // these checks need to be inside the while loop, because we want to check if the specified search query
            // is found in the repository name, and if not, increase the page size to find the repository we are searching
            if (searchQuery is not null)
            {
                // The filter reruns over everything gathered so far, and the reassigned list is
                // what is returned, so repositories without the search text in their name never
                // reach the caller.
                octokitRepositories = octokitRepositories.Where(repo => repo.Name.Contains(searchQuery, StringComparison.OrdinalIgnoreCase)).ToList();
            }
            // The matches gathered so far are counted against the requested page size. With no
            // page size given this becomes null, and since null is never 0 the loop then ends only
            // when the last page is reached or on cancellation.
            pageSize = GetUpdatedPageSize(requestedPageSize, octokitRepositories.Count);
            cursor = octokitPage.EndCursor;
            if (!octokitPage.HasNextPage)
            {
                break;
            }
        } while (pageSize != 0 && !cancellationToken.IsCancellationRequested);

        return new OctokitPage()
        {
            HasNextPage = octokitPage.HasNextPage,
            EndCursor = octokitPage.EndCursor,
            Repositories = octokitRepositories
        };
    }

    /// <summary>
    /// When numberOfRepositories is found after using a filter, the page size is updated with the remaining repositories that need to be found.
    /// For example: Connection.LimitPerQuery = 50 repositories, filter basedI.value = 0; the queryPageSize is 50
    /// After the query is completed the page will return number of repositories and total repositories (lets say 30)
    /// We will end with 30 repositories because totalRepositories < queryPageSize, we will recalculate the queryPageSize to 20 = 50 - 30 = 20
    /// </summary>
    /// <param name="pageSize"></param>
    /// <param name="numberOfRepositories"></param>
    /// <returns> pageSize - repository count result (the remaining repositories to find)</returns>
    private static ushort? GetUpdatedPageSize(ushort? pageSize, int numberOfRepositories)
    {
        // For example, 50 requested and 30 found gives 20. The subtraction runs in int, so
        // Math.Max holds the result at 0 when more were found than requested, and 0 ends the loop.
        return pageSize.HasValue ? (ushort?)Math.Max(0, pageSize.Value - (ushort)numberOfRepositories) : null;
    }
    
    /// <summary>
    /// Fetches previously scanned repositories that have not been shown yet, until requestedItems
    /// of them have been fetched.
    /// </summary>
    public async Task<ValidationResult<GitHubRepository>> GetValidatedScannedRepositories(
        IGitHubClient gitHubClient,
        List<PrioritizedRepositories> prioritizedRepositories,
        ushort requestedItems,
        string connectionName)
    {
        var gitHubRepositories = new List<GitHubRepository>();

        foreach (var repo in prioritizedRepositories)
        {
            if (!repo.WasShown)
            {
                // Ids that do not parse as integers are skipped without being marked as shown.
                if (int.TryParse(repo.RepositoryId, out int repoId))
                {
                    try
                    {
                        gitHubRepositories.Add(
                            GetGitHubRepository(
                                await gitHubClient.Repository.Get(repoId),
                                connectionName));
                        repo.WasShown = true;
                        // requestedItems is unsigned, so starting at 0 it wraps around and the
                        // break below never triggers.
                        requestedItems--;
                    }
                    catch (Exception ex)
                    {
                        // If we can't get the repoId because the repo was deleted,
                        // log the event, we will probably need to do cleanup later
                        logger.LogWarning(ex, "Previously scanned repository with id {RepositoryId} is not accessible with the current connection credentials. Skipping.", repoId);
                        // Marked as shown even on failure so the same unreachable repository is
                        // not retried on the next call.
                        repo.WasShown = true;
                    }
                }

                if (requestedItems == 0)
                {
                    break;
                }
            }
        }
        
        return new ValidationResult<GitHubRepository>()
        {
            Repositories = gitHubRepositories,
            PrioritizedRepositories = prioritizedRepositories
        };
    }

    private static GitHubRepository GetGitHubRepository(Repository repository, string connectionName)
    {
        return new GitHubRepository()
        {
            Name = repository.Name,
            Id = MetadataHelper.GenerateRepositoryId(connectionName, repository.Id.ToString()),
            Private = repository.Private,
            DefaultBranch = repository.DefaultBranch ?? "Unknown",
            FullName = repository.FullName,
            LicenseName = repository.License?.Name ?? "Unknown",
            Organization = GetOrganizationForRepo(repository),
            CreatedAt = repository.CreatedAt,
            PushedAt = repository.PushedAt,
            UpdatedAt = repository.UpdatedAt
        };
    }

    private static List<GitHubRepository> GetGitHubRepositories(IEnumerable<OctokitRepository> repositories, string connectionName)
    {
        return repositories.Select(repository => new GitHubRepository()
        {
            Id = MetadataHelper.GenerateRepositoryId(connectionName, repository.Id.ToString()),
            Name = repository.Name,
            Private = repository.IsPrivate,
            DefaultBranch = repository.DefaultBranch,
            FullName = repository.NameWithOwner,
            LicenseName = repository.LicenseName,
            Organization = GetOrganizationForRepo(isInOrganization: repository.IsInOrganization, organizationName: repository.Owner),
            CreatedAt = repository.CreatedAt,
            PushedAt = repository.PushedAt,
            UpdatedAt = repository.UpdatedAt
        }).ToList();
    }

    /// <summary>
    /// Only organization owners count; repositories owned by a user have no organization.
    /// </summary>
    private static string? GetOrganizationForRepo(Repository repository) => repository.Owner.Type == AccountType.Organization ? repository.Owner.Login : null;

    private static string? GetOrganizationForRepo(bool isInOrganization, string? organizationName) => isInOrganization ? organizationName : null;
}
