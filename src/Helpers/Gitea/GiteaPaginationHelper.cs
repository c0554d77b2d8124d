/*
 * Lists a Gitea account's repositories through an IGiteaClient, either all at once or one
 * page-based window at a time. It also resolves a prioritized list of previously scanned
 * repositories one by one. Offset cursors are converted to page requests by PaginationHelper. No
 * state is shared between calls apart from the logger and the PrioritizedRepositories entries that
 * callers pass in and that GetValidatedScannedRepositories updates.
 */
using Microsoft.Extensions.Logging;
using Mddso.Common.Helpers;
using Mddso.Common.Models.Pagination;
using Jalridex.Mddso.SourceCode.Clients.Gitea;
using Jalridex.Mddso.SourceCode.Constants;
using Jalridex.Mddso.SourceCode.Models.Gitea;

namespace Jalridex.Mddso.SourceCode.Helpers.Gitea;

public sealed class GiteaPaginationHelper : IGiteaPaginationHelper
{
    private readonly ILogger<GiteaPaginationHelper> _logger;

    public GiteaPaginationHelper(ILogger<GiteaPaginationHelper> logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Requests pages of the maximum size from page 1 until Gitea flags the last page. A null
    /// repository list counts as empty. If cancellation is seen between pages, the repositories
    /// gathered so far are returned.
    /// </summary>
    public async Task<List<GiteaRepo>> GetAllRepos(IGiteaClient client, string? search, CancellationToken cancellationToken)
    {
        var allRepos = new List<GiteaRepo>();
        int page = 1;
        const int pageSize = GiteaConstants.MaxPageSize;

        while (!cancellationToken.IsCancellationRequested)
        {
            var pagination = new PageBasedPagination { Page = page, PageSize = pageSize };
            var giteaPage = await client.GetRepositoriesPage(pagination, search, cancellationToken);
            allRepos.AddRange(giteaPage.Repositories ?? new List<GiteaRepo>());

            if (giteaPage.IsLastPage) break;
            page++;
        }

        return allRepos;
    }

    /// <summary>
    /// Returns null, after logging an error, when Gitea gives no repositories for the page.
    /// </summary>
    public async Task<GiteaPage?> GetReposPage(IGiteaClient client, PageBasedPagination pagination, string? search, CancellationToken cancellationToken)
    {
        var giteaPage = await client.GetRepositoriesPage(pagination, search, cancellationToken);
        if (giteaPage.Repositories == null || giteaPage.Repositories.Count == 0)
        {
            _logger.LogError("{ErrorMessage}", "No repositories found in the connected account. Please verify the account has accessible repositories.");
            return null;
        }

        // The page may start before the offset it was computed from; keep only the window asked
        // for, so repositories of the previous page are not listed again. Repositories after the
        // window are still to come, even on Gitea's last page.
        var skip = pagination.SkipInsidePage ?? 0;
        // With no Take, everything after the skip is kept. Example: 50 returned, skip 3, take 10
        // keeps items 3 to 12, and IsLastPage stays false because 13 is less than 50.
        var take = pagination.Take ?? giteaPage.Repositories.Count;
        return new GiteaPage
        {
            Repositories = giteaPage.Repositories.Skip(skip).Take(take).ToList(),
            IsLastPage = giteaPage.IsLastPage && skip + take >= giteaPage.Repositories.Count
        };
    }

    /// <summary>
    /// Entries already marked WasShown are skipped. Each entry that is fetched or fails to load is
    /// marked shown, so later calls do not try it again. The loop stops once requestedItems
    /// successful fetches are collected. The same list, now updated, is returned to the caller.
    /// </summary>
    public async Task<ValidationResult<GiteaRepository>> GetValidatedScannedRepositories(
        IGiteaClient client,
        string connectionName,
        List<PrioritizedRepositories> prioritizedRepositories,
        ushort requestedItems,
        CancellationToken cancellationToken)
    {
        var giteaRepositories = new List<GiteaRepository>();

        foreach (var prioritizedRepo in prioritizedRepositories)
        {
            if (prioritizedRepo.WasShown) continue;

            try
            {
                var repo = await client.GetRepository(prioritizedRepo.RepositoryId, cancellationToken)
                           ?? throw new InvalidOperationException($"Cannot fetch data for repository '{prioritizedRepo.RepositoryId}'");

                giteaRepositories.Add(GiteaRepositoryHelper.GiteaRepoToRepositoryDto(repo, connectionName));
                prioritizedRepo.WasShown = true;
                requestedItems--;
            }
            catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
            {
                _logger.LogWarning(ex, "Previously scanned repository with id {RepositoryId} is not accessible with the current connection credentials. Skipping.", prioritizedRepo.RepositoryId);
                prioritizedRepo.WasShown = true;
            }

            if (requestedItems == 0) break;
        }

        return new ValidationResult<GiteaRepository>
        {
            Repositories = giteaRepositories,
            PrioritizedRepositories = prioritizedRepositories
        };
    }

    public async Task<bool> IsLastPage(IGiteaClient client, int cursor, CancellationToken cancellationToken)
    {
        // The cursor is an offset and is turned into a page-based request here; no repository
        // at it means nothing is left.
        var pagination = PaginationHelper.ConvertOffsetToPageBasedPagination(cursor, 1, GiteaConstants.MaxPageSize);
        var giteaPage = await client.GetRepositoriesPage(pagination, null, cancellationToken);
        // A null or empty repository list both count as the last page.
        return giteaPage.Repositories is not { Count: > 0 };
    }
}
