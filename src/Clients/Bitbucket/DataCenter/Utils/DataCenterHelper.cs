using Mddso.Common.Extensions;
using Jalridex.Mddso.SourceCode.Exceptions.Bitbucket;
using Jalridex.Mddso.SourceCode.Models.Bitbucket.Client.Bitbucket_Datacenter;

namespace Jalridex.Mddso.SourceCode.Clients.Bitbucket.DataCenter.Utils
{
    /// <summary>
    /// Names, ids and query parts of Bitbucket Data Center. A repository's owner is its project
    /// (projects/KEY) or, for any other project type (PERSONAL), its user (users/slug); the id has the same form
    /// as the one the webhooks give.
    /// </summary>
    public static class DataCenterHelper
    {
        private const int DefaultLimit = 1000;

        public static BitbucketDataCenterRepositoryName GenerateRepositoryName(BitbucketDataCenterRepository repository) => new()
        {
            OwnerSlug = IsProject(repository) ? repository.Project.Key : OwnerSlugOf(repository),
            RepositorySlug = repository.Slug
        };

        public static string EncodeName(BitbucketDataCenterRepositoryName name) => $"{name.OwnerSlug}/{name.RepositorySlug}";

        public static BitbucketDataCenterRepositoryFullName GenerateRepositoryFullName(BitbucketDataCenterRepository repository) => new()
        {
            OwnerDisplayName = repository.Project.Name,
            RepositoryName = repository.Name
        };

        public static string EncodeFullName(BitbucketDataCenterRepositoryFullName fullName) => $"{fullName.OwnerDisplayName}/{fullName.RepositoryName}";

        public static BitbucketDataCenterRepositoryId GenerateRepositoryId(BitbucketDataCenterRepository repository) => new()
        {
            OwnerType = IsProject(repository) ? "projects" : "users",
            OwnerSlug = Uri.EscapeDataString(IsProject(repository) ? repository.Project.Key : OwnerSlugOf(repository)),
            RepositorySlug = Uri.EscapeDataString(repository.Slug)
        };

        public static string EncodeId(BitbucketDataCenterRepositoryId id) => $"{id.OwnerType}/{id.OwnerSlug}/{id.RepositorySlug}".EncodeToBase64();

        public static string BuildOwnerFilter(BitbucketDataCenterRepositoryId id) => $"{id.OwnerType}/{id.OwnerSlug}";

        /// <summary>
        /// Escapes each segment of a path, keeping the slashes between them.
        /// </summary>
        public static string EncodePath(string path) =>
            string.Join('/', path.Split('/', StringSplitOptions.RemoveEmptyEntries).Select(Uri.EscapeDataString));

        /// <summary>
        /// The limit and start query parameters, without a leading '?' or '&'.
        /// </summary>
        public static string GeneratePaginationQueryParam(int? limit, int start) => $"limit={limit ?? DefaultLimit}&start={start}";

        /// <summary>
        /// A page number counts from 1 and, with its page size, gives the start; without one the
        /// given start is used.
        /// </summary>
        public static string GeneratePaginationQueryParam(int? pageSize, int? page, int start) =>
            page > 0 && pageSize > 0
                ? GeneratePaginationQueryParam(pageSize, (page.Value - 1) * pageSize.Value)
                : GeneratePaginationQueryParam(pageSize, start);

        /// <summary>
        /// A listing that fails is reported as a BitbucketClientException naming the repository
        /// and reference.
        /// </summary>
        public static void HandleContentLoadExceptions(Exception exception, string ownerFilter, string repositorySlug, string? referenceName) =>
            throw new BitbucketClientException($"Failed to load contents of repository {ownerFilter}/{repositorySlug} at reference '{referenceName}': {exception.Message}", exception);

        private static bool IsProject(BitbucketDataCenterRepository repository) =>
            string.Equals(repository.Project.Type, "NORMAL", StringComparison.OrdinalIgnoreCase);

        private static string OwnerSlugOf(BitbucketDataCenterRepository repository) =>
            repository.Project.Owner?.Slug ?? throw new BitbucketClientException($"Personal repository {repository.Slug} has no owner slug!");
    }
}
