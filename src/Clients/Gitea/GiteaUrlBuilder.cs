/*
 * Builds request URLs for a repository-hosting REST API from one domain. The constructor
 * normalizes the domain once and derives the /api/v1 repos and user prefixes, which every builder
 * method extends. No state changes after construction.
 */
using Microsoft.AspNetCore.WebUtilities;
using Mddso.Common.Extensions;
using Mddso.Common.Helpers.SourceCode;
using Mddso.Common.Services.Interfaces;


namespace Jalridex.Mddso.SourceCode.Clients.Gitea;

internal sealed class GiteaUrlBuilder
{
    private readonly string _baseUrl;

    private readonly string _repositoryBaseUrl;
    private readonly string _userBaseUrl;


    public GiteaUrlBuilder(string domain)
    {
        _baseUrl = SourceCodeHelper.NormalizeDomain(domain, false);

        _repositoryBaseUrl = $"{_baseUrl}/api/v1/repos";
        _userBaseUrl = $"{_baseUrl}/api/v1/user";
    }

    public string BuildGetAuthenticatedUserUrl()
    {
        return _userBaseUrl;
    }

    public string BuildGetRepositoriesUrl(string userId, string search, int page, int limit)
    {
        var repositoryUrl = $"{_repositoryBaseUrl}/search";
        // Pagination has to come before the uid parameter because BuildUrlWithPagination always
        // starts a new "?" query, while AddQueryString appends with "&". For example, page 2,
        // limit 10 and userId "5" give ".../repos/search?page=2&limit=10&uid=5".
        repositoryUrl = BuildUrlWithPagination(repositoryUrl, page, limit);
        repositoryUrl = QueryHelpers.AddQueryString(repositoryUrl, "uid", userId);

        // A null, empty or whitespace search leaves the q parameter off.
        if (!string.IsNullOrWhiteSpace(search))
        {
            repositoryUrl = QueryHelpers.AddQueryString(repositoryUrl, "q", search);
        }

        return repositoryUrl;
    }

    public string BuildGetRepositoryUrl(string repositoryFullName)
    {
        // The repository full name is inserted as-is, with no escaping.
        return $"{_repositoryBaseUrl}/{repositoryFullName}";
    }

    public string BuildGetBranchesUrl(string repositoryFullName, int? page, int? limit)
    {
        var repositoryUrl = $"{_repositoryBaseUrl}/{repositoryFullName}/branches";

        // The query is added only when both page and limit are set. If either is null, the URL has
        // no query string.
        return page.HasValue && limit.HasValue
            ? BuildUrlWithPagination(repositoryUrl, page.Value, limit.Value)
            : repositoryUrl;
    }

    public string BuildRepositoryDownloadLink(string repositoryFullName, string reference, ArchiveType archiveType)
    {
        if (string.IsNullOrWhiteSpace(repositoryFullName))
        {
            throw new InvalidOperationException("Repository full name is required");
        }

        if (string.IsNullOrWhiteSpace(reference))
        {
            throw new InvalidOperationException("Branch is required");
        }

        // The extension is placed directly after the reference, with no separator.
        var archiveTypeExtension = archiveType.GetExtension();

        return $"{_repositoryBaseUrl}/{repositoryFullName}/archive/{reference}{archiveTypeExtension}";
    }

    public string BuildGetFileMetadataUrl(string repositoryFullName, string filePath, string branch)
    {
        // filePath and branch are inserted without URL encoding.
        return $"{_repositoryBaseUrl}/{repositoryFullName}/contents-ext/{filePath}?ref={branch}";
    }

    public string BuildDeleteFileUrl(string repositoryFullName, string filePath)
    {
        return $"{_repositoryBaseUrl}/{repositoryFullName}/contents/{filePath}";
    }

    private static string BuildUrlWithPagination(string url, int page, int limit)
    {
        // Page and limit are not range-checked.
        return $"{url}?page={page}&limit={limit}";
    }
}
