using Microsoft.Extensions.Logging;
using Mddso.Common.Events.Discovery;
using Mddso.Common.Helpers;
using Mddso.Common.Models.Pagination;
using Mddso.Common.Services.Interfaces.ServiceSpecific;
using Jalridex.Mddso.SourceCode.Clients.Bitbucket;
using Jalridex.Mddso.SourceCode.Clients.Bitbucket.Cloud;
using Jalridex.Mddso.SourceCode.Clients.Bitbucket.DataCenter;
using Jalridex.Mddso.SourceCode.Constants;
using Jalridex.Mddso.SourceCode.Models.Bitbucket;
using Jalridex.Mddso.SourceCode.Models.Bitbucket.Client;

namespace Jalridex.Mddso.SourceCode.Helpers.Bitbucket;

/// <summary>
/// Service that provides paginated access to Bitbucket repositories.
/// </summary>
public sealed class BitbucketPaginationHelper : IBitbucketPaginationHelper
{
    private readonly IBitbucketClient bitbucketClient;
    private readonly ILogger<BitbucketPaginationHelper> logger;

    public BitbucketPaginationHelper(IBitbucketClient bitbucketClient, ILoggerFactory loggerFactory)
    {
        this.bitbucketClient = bitbucketClient;
        this.logger = loggerFactory.CreateLogger<BitbucketPaginationHelper>();
    }

    public async Task<BitbucketClientPage?> GetBitbucketClientPage(PageBasedPagination? pageBasedPagination = null,
        string? contentFilter = null, string? search = null, CancellationToken cancellationToken = default)
    {
        // Cloud and Data Center clients have different page APIs: only Cloud takes a content
        // filter. Any other client type is rejected rather than treated as empty.
        BitbucketClientPage bitbucketPage = bitbucketClient switch
        {
            IBitbucketCloudClient cloudClient => await cloudClient.GetRepositoriesPage(
                pageBasedPagination, contentFilter, search, cancellationToken),
            IBitbucketDataCenterClient dataCenterClient => await dataCenterClient.GetRepositoriesPage(
                pageBasedPagination, search, cancellationToken),
            _ => throw new InvalidOperationException("Unsupported Bitbucket client type.")
        };

        // A null repository list means the client returned no page, so callers get null rather
        // than an empty page. IsLastPage treats this as the end.
        if (bitbucketPage.Repositories is null) return null;

        var repositories = bitbucketPage.Repositories;

        // The client returns a whole page. This trims it to the requested window inside that page.
        // A null SkipInsidePage or Take becomes 0, so a null Take yields an empty list.
        if (pageBasedPagination is not null)
        {
            repositories = repositories.Skip(pageBasedPagination.SkipInsidePage.GetValueOrDefault()).Take(pageBasedPagination.Take.GetValueOrDefault()).ToList();
        }

        // Once the page is cut to the window, the host's next offset and last-page flag describe
        // the whole page, so they hold only when nothing of it was left after the window.
        var isWholePageTaken = pageBasedPagination is null || bitbucketPage.Repositories.Count <= pageBasedPagination.SkipInsidePage.GetValueOrDefault() + repositories.Count;

        return new BitbucketClientPage
        {
            Repositories = repositories,
            IsLastPage = bitbucketPage.IsLastPage && isWholePageTaken,
            NextCursor = isWholePageTaken ? bitbucketPage.NextCursor : null
        };
    }

    /// <summary>
    /// Re-checks earlier scanned repositories against the current credentials until requestedItems
    /// have been collected. Entries already marked WasShown are skipped, and every entry visited is
    /// marked, so later calls resume with the rest.
    /// </summary>
    public async Task<ValidationResult<BitbucketClientRepository>> GetValidatedScannedRepositories(
        List<PrioritizedRepositories> prioritizedRepositories, ushort requestedItems, string? workspace,
        CancellationToken cancellationToken)
    {
        var repositories = new List<BitbucketClientRepository>();
        foreach (var repo in prioritizedRepositories)
        {
            if (repo.WasShown)
            {
                continue;
            }

            try
            {
                BitbucketClientRepository? bitbucketClientRepository;
                switch (this.bitbucketClient)
                {
                    case IBitbucketCloudClient cloudClient:
                    {
                        // If the repository name does not contain the current workspace, we will skip it
                        if (repo.RepositoryName?.Contains(workspace ?? string.Empty, StringComparison.OrdinalIgnoreCase) == false)
                        {
                            repo.WasShown = true;
                            continue;
                        }

                        var identity = cloudClient.GetIdentity(repo.RepositoryName, true);
                        bitbucketClientRepository = await cloudClient.GetRepository(identity.GetRepositoryId(),
                                cancellationToken)
                            ?? throw new InvalidOperationException("Cannot retrieve repository data!");
                        break;
                    }
                    case IBitbucketDataCenterClient dataCenterClient:
                    {
                        // Data Center identities are built from RepositoryId, while Cloud
                        // identities are built from RepositoryName.
                        var identity = dataCenterClient.GetIdentity(repo.RepositoryId, true);
                        bitbucketClientRepository = await dataCenterClient.GetRepository(identity.GetRepositoryOwnerFilter(),
                            identity.GetRepositorySlug(), cancellationToken);
                        break;
                    }
                    default:
                        throw new InvalidOperationException("Unsupported Bitbucket client type.");
                }

                // A Data Center lookup that returns null is added as a null entry; only the Cloud
                // branch throws on null.
                repositories.Add(bitbucketClientRepository);
                repo.WasShown = true;
                requestedItems--;
            }
            catch (Exception exception)
            {
                logger.LogWarning(exception, "Previously scanned repository with id {RepositoryId} is not accessible with the current connection credentials. Skipping.",
                    repo.RepositoryId);
                repo.WasShown = true;
            }

            // Checked after each processed entry. If requestedItems starts at 0, the decrement
            // above wraps the ushort to 65535, so the loop runs until the list is exhausted.
            if (requestedItems == 0) break;
        }

        return new ValidationResult<BitbucketClientRepository> {Repositories = repositories, PrioritizedRepositories = prioritizedRepositories, };
    }

    /// <summary>
    /// Probes a single item at offset cursor. A missing or empty page means nothing lies at or
    /// beyond that offset.
    /// </summary>
    public async Task<bool> IsLastPage(int cursor, string? contentFilter, CancellationToken cancellationToken)
    {
        var pageBasedPagination = GetPageBasedPagination(cursor, 1);

        var bitbucketClientPage = await GetBitbucketClientPage(pageBasedPagination, contentFilter, null,
            cancellationToken);

        // A page with a null Repositories list is never produced here, since
        // GetBitbucketClientPage returns null in that case.
        return bitbucketClientPage is null || bitbucketClientPage.Repositories?.Count == 0;
    }

    public async Task<BitbucketClientRepository?> GetBitbucketRepository(IBitbucketIdentity bitbucketIdentity, CancellationToken cancellationToken)
    {
        return bitbucketClient switch
        {
            IBitbucketCloudClient cloudClient => await cloudClient.GetRepository(bitbucketIdentity.GetRepositoryId(), cancellationToken),
            IBitbucketDataCenterClient dataCenterClient => await dataCenterClient.GetRepository(bitbucketIdentity.GetRepositoryOwnerFilter(), bitbucketIdentity.GetRepositorySlug(), cancellationToken),
            _ => throw new InvalidOperationException("Unsupported Bitbucket client type.")
        };
    }

    public Pagination CreateBitbucketPagination(string cursor, ushort pageSize)
    {
        // An empty cursor means start from page 1.
        if (string.IsNullOrWhiteSpace(cursor))
        {
            return new Pagination(pageSize, BitbucketConstants.BitbucketFallBackPageNumber);
        }

        // The cursor must be a non-negative integer offset. Anything else is rejected instead of
        // silently restarting.
        if (!int.TryParse(cursor, out var cursorValue) || cursorValue < 0)
        {
            throw new ArgumentException("Invalid cursor value.", nameof(cursor));
        }

        // When iterating, we accept a string value of the index of the item + 1, so we need to convert it to page
        // There is no direct support for 'start' in the Bitbucket Cloud client, but we calculate the page number upfront,
        // and in the GetAllPaginatedRepositories, we take the last N repositories from the result set.
        // For the Bitbucket Data Center client, we take the last N repositories calculating the exact number of skipped amount
        // inside of the internal loop, as the response from the client is not calculable upfront unknowingly.
        var calculatedPage = (ushort) (cursorValue / pageSize + 1);

        return new Pagination(pageSize, calculatedPage);
    }

    /// <summary>
    /// The maximum take limit depends on the client type, so the same offset can map to different
    /// page numbers for Cloud and Data Center.
    /// </summary>
    public PageBasedPagination GetPageBasedPagination(int offset, int limit)
    {
        // The inner Bitbucket client implementations call their APIs with the maximum Take value they can allow: 100 for Cloud and 1000 for Data Center
        // If the Take value is larger than the maximum, the lower 'max' value will be accepted without an exception.
        return bitbucketClient switch
        {
            IBitbucketCloudClient => PaginationHelper.ConvertOffsetToPageBasedPagination(offset, limit,
                maximumTakeLimit: BitbucketConstants.BitbucketCloudApiMaxPageSize),
            IBitbucketDataCenterClient => PaginationHelper.ConvertOffsetToPageBasedPagination(offset, limit,
                maximumTakeLimit: BitbucketConstants.BitbucketDataCenterApiMaxPageSize),
            _ => throw new InvalidOperationException("Unsupported Bitbucket client type.")
        };
    }

    public List<BitbucketRepository> BitbucketRepositoriesToDto(List<BitbucketClientRepository> repositoriesList)
    {
        return repositoriesList.Select(BitbucketRepositoryToDto).ToList();
    }

    private static BitbucketRepository BitbucketRepositoryToDto(BitbucketClientRepository clientRepository)
    {
        return new BitbucketRepository
        {
            Name = clientRepository.Name,
            Id = clientRepository.Id,
            Private = clientRepository.IsPrivate,
            DefaultBranch = clientRepository.DefaultBranch,
            FullName = clientRepository.FullName,
            CreatedAt = clientRepository.CreatedOn ?? DateTime.Now,
            UpdatedAt = clientRepository.UpdatedOn ?? DateTime.Now
        };
    }
}
