/*
 * Maps Gitea repository objects to GiteaRepository models with connection-scoped ids, and turns
 * blank text into null.
 */
using Jalridex.Mddso.SourceCode.Models.Gitea;
using Mddso.Common.Helpers;

namespace Jalridex.Mddso.SourceCode.Helpers.Gitea
{
    public static class GiteaRepositoryHelper
    {
        public static GiteaRepository GiteaRepoToRepositoryDto(GiteaRepo repo, string connectionName)
        {
            // The id comes from the full name, not a numeric id, so renaming a repository changes
            // its id. A missing default branch reads as "Unknown".
            return new GiteaRepository()
            {
                Id = MetadataHelper.GenerateRepositoryId(connectionName, repo.FullName),
                Name = repo.Name,
                FullName = repo.FullName,
                Private = repo.Private,
                DefaultBranch = repo.DefaultBranch ?? "Unknown",
                CreatedAt = repo.CreatedAt,
                UpdatedAt = repo.UpdatedAt,
                Empty = repo.Empty
            };
        }

        public static List<GiteaRepository> GiteaReposToRepositoriesDto(List<GiteaRepo> repos, string connectionName)
        {
            return repos.Select(repo => GiteaRepoToRepositoryDto(repo, connectionName)).ToList();
        }

        public static string? ValidateRequiredField(string? value)
        {
            // For example, "  " and "" give null, while "main" is returned unchanged.
            return string.IsNullOrWhiteSpace(value) ? null : value;
        }
    }
}
