/*
 * Lists, filters and validates Azure DevOps repositories for a named connection. Client DTOs are
 * mapped to repository models tagged with the connection name. Search works on an already loaded
 * list, and validation checks prioritized repositories up to a requested count.
 */
using Mddso.Common.Models.Pagination;
using Jalridex.Mddso.SourceCode.Clients.AzureDevOps;
using Jalridex.Mddso.SourceCode.Models.AzureDevOps;

namespace Jalridex.Mddso.SourceCode.Helpers.AzureDevOps;

public interface IAzureDevOpsPaginationHelper
{
  Task<List<AzureDevOpsRepository>> GetRepositories(IAzureDevOpsClient client, string connectionName, string? filter = null, CancellationToken cancellationToken = default);
  Task<ValidationResult<AzureDevOpsRepository>> GetValidatedScannedRepositories(IAzureDevOpsClient client, string connectionName, string? filter, List<PrioritizedRepositories> prioritizedRepositories, int numberOfRequestedItems, CancellationToken cancellationToken);
  List<AzureDevOpsRepository> GetSearchRepositories(List<AzureDevOpsRepository> allRepositories, string search);
  List<AzureDevOpsRepository> MapToRepository(List<AzureDevOpsClient.AzureDevOpsRepositoryDto> dtos, string connectionName);
}
