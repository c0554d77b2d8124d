using Mddso.Common.Helpers;
using Mddso.Common.Models.Pagination;
using Microsoft.Extensions.Logging;
using Jalridex.Mddso.SourceCode.Clients.AzureDevOps;
using Jalridex.Mddso.SourceCode.Models.AzureDevOps;

namespace Jalridex.Mddso.SourceCode.Helpers.AzureDevOps;

public sealed class AzureDevOpsPaginationHelper(ILogger<AzureDevOpsPaginationHelper> logger) : IAzureDevOpsPaginationHelper
{
    private readonly ILogger<AzureDevOpsPaginationHelper> _logger = logger;

    /// <summary>
    /// Gets all Azure DevOps repositories from an account or project
    /// </summary>
    public async Task<List<AzureDevOpsRepository>> GetRepositories(IAzureDevOpsClient client,
        string connectionName,
        string? filter = null,
        CancellationToken cancellationToken = default)
    {
        // Get repositories based on filter type
        var repositoryDtos = await client.GetRepositories(filter, cancellationToken);

        // Transform to domain model
        return repositoryDtos.Select(repo => MapToRepository(repo, connectionName)).ToList();
    }

    /// <summary>
    /// Fetches prioritized repositories and validates them against the filter
    /// </summary>
    public async Task<ValidationResult<AzureDevOpsRepository>> GetValidatedScannedRepositories(IAzureDevOpsClient client,
        string connectionName,
        string filter,
        List<PrioritizedRepositories> prioritizedRepositories,
        int numberOfRequestedItems,
        CancellationToken cancellationToken)
    {
        // Take only the required number to honor numberOfRequestedItems
        var repositoriesToFetch = prioritizedRepositories
            .Where(pr => !pr.WasShown).Take(numberOfRequestedItems)
            .ToList();

        var repositoriesToReturn = new List<AzureDevOpsRepository>();

        if (repositoriesToFetch.Count > 0)
        {
            foreach (var prioritizedRepo in repositoriesToFetch)
            {
                // This changes the caller's list items in place, and the same list is handed back
                // below so the caller can keep the flags. Every repository taken is marked, so the
                // next call moves on to the ones after it.
                prioritizedRepo.WasShown = true;
                try
                {
                    var repoDto = await client.GetRepository(prioritizedRepo.RepositoryId, cancellationToken);
                    // Ordinal, case-sensitive match on the project name. Repositories from other
                    // projects are skipped; they do not belong to this project's listing.
                    // Because Take runs before this check, fewer than numberOfRequestedItems may
                    // be returned.
                    if (repoDto.Project.Name.Equals(filter))
                    {
                        repositoriesToReturn.Add(MapToRepository(repoDto, connectionName));
                    }
                }
                catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
                {
                    // A failed fetch is not tried again on a later call; a cancellation is passed
                    // on to the caller.
                    _logger.LogWarning(ex, "Failed to fetch prioritized repository {RepositoryId}", prioritizedRepo.RepositoryId);
                    // Continue with other repositories
                }
            }
        }

        // PrioritizedRepositories is the whole input list, not just the items fetched here.
        return new ValidationResult<AzureDevOpsRepository>
        {
            Repositories = repositoriesToReturn,
            PrioritizedRepositories = prioritizedRepositories
        };
    }

    /// <summary>
    /// Filters repositories by name using case-insensitive search
    /// </summary>
    public List<AzureDevOpsRepository> GetSearchRepositories(List<AzureDevOpsRepository> allRepositories, string search)
    {
        // A null or empty search returns the same list instance, not a copy.
        if (!string.IsNullOrEmpty(search))
        {
            return allRepositories
                .Where(repo => repo.Name.Contains(search, StringComparison.OrdinalIgnoreCase))
                .ToList();
        }

        return allRepositories;
    }

    /// <summary>
    /// Maps a collection of repository DTOs to domain repositories
    /// </summary>
    public List<AzureDevOpsRepository> MapToRepository(List<AzureDevOpsClient.AzureDevOpsRepositoryDto> dtos,
        string connectionName)
    {
        return dtos.Select(dto => MapToRepository(dto, connectionName)).ToList();
    }

    /// <summary>
    /// Maps a single repository DTO to domain repository
    /// </summary>
    private static AzureDevOpsRepository MapToRepository(AzureDevOpsClient.AzureDevOpsRepositoryDto dto, string connectionName)
    {
        // Id is built from connectionName joined to the project name, plus dto.Id. A branch
        // "refs/heads/develop" becomes "develop", and a missing branch becomes "main".
        return new AzureDevOpsRepository
        {
            Id = MetadataHelper.GenerateRepositoryId(connectionName + dto.Project.Name, dto.Id),
            Name = dto.Name,
            ProjectId = dto.Project.Id,
            ProjectName = dto.Project.Name,
            DefaultBranch = dto.DefaultBranch?.Replace("refs/heads/", string.Empty) ?? "main",
            Url = dto.Url,
            RemoteUrl = dto.RemoteUrl,
            Size = dto.Size
        };
    }
}
