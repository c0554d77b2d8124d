/*
 * Extends the shared pagination properties with a required base URL string.
 */
using Mddso.Common.Models.Pagination;

namespace Jalridex.Mddso.SourceCode.Models.GitLab;

public sealed class GitLabPaginationProps : PaginationProps
{
    public required string BaseUrl { get; init; }
}
