/*
 * Builds Bitbucket Data Center REST paths under rest/api/latest and fetches repositories,
 * projects, branches, commits, directory listings, file lists and file sizes through the shared
 * retry handler. Most methods first make sure the owner segment ends in '/' and then send a
 * relative path through BitbucketClientHelper.GetAsync. GetCommits instead builds an absolute URL
 * from the client's BaseAddress and calls the HttpClient itself. The list methods follow the
 * server's start offsets page by page until the server reports the last page. The repository
 * search relies on IsLastSearchPage to look ahead for further matches.
 */
using Jalridex.Mddso.SourceCode.Classes;
using Jalridex.Mddso.SourceCode.Constants;
using Jalridex.Mddso.SourceCode.Exceptions.Bitbucket;
using Jalridex.Mddso.SourceCode.Helpers.Bitbucket;
using Jalridex.Mddso.SourceCode.Models.Bitbucket.Client;
using Jalridex.Mddso.SourceCode.Models.Bitbucket.Client.Bitbucket_Datacenter;
using System.Text.Json;
using Mddso.Common.Helpers;
using Mddso.Common.Models.Pagination;

namespace Jalridex.Mddso.SourceCode.Clients.Bitbucket.DataCenter.Utils
{
    public static class DataCenterOperator
    {

        public static async Task<BitbucketDataCenterRepository> GetRepositoryResponse(string ownerFilter, string repositorySlug, HttpClientRetryHandler httpClientRetryHandler, CancellationToken cancellationToken = default)
        {
            // The URL template puts "repos" right after the owner segment, so a missing slash
            // would join them; for example "projects/ABC" becomes "projects/ABC/" and yields
            // rest/api/latest/projects/ABC/repos/my-repo.
            if (!ownerFilter.EndsWith('/'))
            {
                ownerFilter += "/";
            }

            string url = $"rest/api/latest/{ownerFilter}repos/{repositorySlug}";

            return await BitbucketClientHelper.GetAsync<BitbucketDataCenterRepository>(url, httpClientRetryHandler, cancellationToken);
        }

        public static async Task<List<BitbucketDataCenterProject>> GetAllProjects(HttpClientRetryHandler httpClientRetryHandler, CancellationToken cancellationToken = default)
        {
            List<BitbucketDataCenterProject> projects = [];

            var url = "rest/api/latest/projects";
            int start = 0;

            // The token is checked before each request, so a cancellation seen here ends the loop
            // and returns the pages gathered so far.
            while (!cancellationToken.IsCancellationRequested)
            {
                var pagination = DataCenterHelper.GeneratePaginationQueryParam(null, null, start);
                var requestUrl = $"{url}?{pagination}";

                var response = await BitbucketClientHelper.GetAsync<BitbucketDataCenterResponse<BitbucketDataCenterProject>>(requestUrl, httpClientRetryHandler, cancellationToken);

                projects.AddRange(response.Values);

                // A missing next offset becomes 0, and the check below treats 0 as "nothing more",
                // so a null offset can't restart paging from the first page.
                start = response.NextStartPage ?? 0;

                // Any one of the three signals stops paging, so an empty page or a missing offset
                // ends the loop even when the last-page flag is false.
                if (response.IsLastPage || response.Values.Count == 0 || start == 0)
                {
                    break;
                }
            }

            return projects;
        }

        /// <summary>
        /// With a pagination argument, exactly one page is requested and returned. Without one,
        /// every page is gathered. NextCursor carries the server's next start offset, or 0 when
        /// there is none.
        /// </summary>
        public static async Task<BitbucketDataCenterPage> GetDataCenterRepositoriesPage(HttpClientRetryHandler httpClientRetryHandler, PageBasedPagination? pagination = null, string? search = null, CancellationToken cancellationToken = default)
        {
            var repositories = new List<BitbucketDataCenterRepository>();

            int start = 0;
            var url = "rest/api/latest/repos";
            var isLastPage = false;

            while (!cancellationToken.IsCancellationRequested)
            {
                var paginationQuery = DataCenterHelper.GeneratePaginationQueryParam(pagination?.PageSize, pagination?.Page, start);
                var requestUrl = $"{url}?{paginationQuery}";

                var response = await BitbucketClientHelper.GetAsync<BitbucketDataCenterResponse<BitbucketDataCenterRepository>>(requestUrl, httpClientRetryHandler, cancellationToken);

                repositories.AddRange(response.Values);
                start = response.NextStartPage ?? 0;
                isLastPage = response.IsLastPage;

                // The slug filter runs over the whole accumulated list after each page, so matches
                // kept from earlier pages stay and new non-matches are dropped; the comparison
                // ignores case.
                if (search is not null)
                {
                    repositories = repositories
                    .Where(repo => repo.Slug.Contains(search!, StringComparison.OrdinalIgnoreCase)).ToList();

                    // A page can be the last one to hold matches while the server still reports
                    // more pages. Looking ahead lets IsLastPage tell the caller whether any later
                    // page still holds a match.
                    if (!isLastPage)
                    {
                        isLastPage = await IsLastSearchPage(url, start, search, httpClientRetryHandler, cancellationToken);
                    }
                }

                // Example: pagination given, search "api", and the page holds "api-gw" and "web"
                // with next start 25 and not last. The list keeps "api-gw". If no repository from
                // offset 25 onward matches, IsLastPage becomes true and NextCursor is 25.
                if (pagination is not null || isLastPage || response.Values.Count == 0 || start == 0) { break; }
            }

            return new BitbucketDataCenterPage { Repositories = repositories, IsLastPage = isLastPage, NextCursor = start };
        }

        /// <summary>
        /// Scans forward from the given offset with the largest allowed page size. It returns false
        /// as soon as any page holds a slug containing the search text. It returns true only after
        /// reaching the server's last page with no match. If cancellation stops the loop first, it
        /// returns false.
        /// </summary>
        private static async Task<bool> IsLastSearchPage(string url, int start, string search, HttpClientRetryHandler httpClientRetryHandler, CancellationToken cancellationToken)
        {
            var isLastPage = false;
            while (!isLastPage && !cancellationToken.IsCancellationRequested)
            {
                var response = await BitbucketClientHelper.GetAsync<BitbucketDataCenterResponse<BitbucketDataCenterRepository>>($"{url}?limit={BitbucketConstants.BitbucketDataCenterApiMaxPageSize}&start={start}", httpClientRetryHandler, cancellationToken);
                // One match is enough to prove that more results exist, so the scan stops without
                // reading further pages.
                if (response.Values.Any(repo => repo.Slug.Contains(search!, StringComparison.OrdinalIgnoreCase))) { return false; }
                start = response.NextStartPage ?? 0;
                isLastPage = response.IsLastPage;
            }
            return isLastPage;
        }

        public static async Task<BitbucketDataCenterDefaultBranch> GetDefaultBranch(string ownerFilter, string repositorySlug, HttpClientRetryHandler httpClientRetryHandler, CancellationToken cancellationToken = default)
        {
            if (!ownerFilter.EndsWith('/'))
            {
                ownerFilter += "/";
            }
            var url = $"rest/api/latest/{ownerFilter}repos/{repositorySlug}/default-branch";

            return await BitbucketClientHelper.GetAsync<BitbucketDataCenterDefaultBranch>(url, httpClientRetryHandler, cancellationToken);
        }

        public static async Task<BitbucketDataCenterBranch> GetBranch(string ownerFilter, string repositorySlug, string reference, HttpClientRetryHandler httpClientRetryHandler, CancellationToken cancellationToken = default)
        {
            // Unlike the other methods, a blank owner segment is left empty here, which gives a
            // path that starts directly with "repos/".
            if (!string.IsNullOrWhiteSpace(ownerFilter) && !ownerFilter.EndsWith('/'))
            {
                ownerFilter += "/";
            }

            // filterText narrows the server's branch list, but that match is not exact, so only
            // the first page is read and the exact name is checked below.
            var branch_response = await BitbucketClientHelper.GetAsync<BitbucketDataCenterResponse<BitbucketDataCenterBranch>>($"rest/api/latest/{ownerFilter}repos/{repositorySlug}/branches/?filterText={Uri.EscapeDataString(reference)}&boostMatches", httpClientRetryHandler, cancellationToken);

            // Only an exact DisplayId match counts; a branch whose name merely contains the
            // reference is ignored.
            var branch = branch_response.Values.FirstOrDefault(branch => branch.DisplayId == reference);
            // When nothing matches, the method returns a branch with empty strings rather than
            // null, so callers see an empty Id instead of a missing object.
            branch ??= new BitbucketDataCenterBranch
            {
                Id = string.Empty,
                DisplayId = string.Empty,
                Type = string.Empty,
                LatestCommit = string.Empty,
                LatestChangeset = string.Empty,
                IsDefault = false
            };

            return branch;
        }

        public static async Task<BitbucketDataCenterCommitsResponse> GetCommits(string ownerFilter, string repositorySlug, string filePath, string branch, HttpClientRetryHandler httpClientRetryHandler, CancellationToken cancellationToken = default)
        {
            var client = httpClientRetryHandler.BitbucketHttpClient;
            var encodedPath = Uri.EscapeDataString(filePath);
            // The path is absolute because the client is called directly, and the owner segment is
            // not normalised here: "/" is always inserted after it. "until" limits the history to
            // commits reachable from the given branch.
            var url = $"{client.BaseAddress}rest/api/latest/{ownerFilter}/repos/{repositorySlug}/commits?path={encodedPath}&until={Uri.EscapeDataString(branch)}";
            using var responseMessage = await client.GetAsync(url, cancellationToken);

            if (!responseMessage.IsSuccessStatusCode)
            {
                // Any non-success status ends up here, and the message names the file and branch
                // that were asked for.
                throw new BitbucketClientException("Failed to retrieve commits for file: " + filePath + " in branch " + branch);
            }
            var json = await responseMessage.Content.ReadAsStringAsync(cancellationToken);
            var commitsResponse = JsonSerializer.Deserialize<BitbucketDataCenterCommitsResponse>(json, JsonSerializerHelper.CaseInsensitiveSerializerOptions);
            // A body that deserializes to null, such as the JSON literal null, is reported as
            // missing history rather than returned.
            return commitsResponse ?? throw new BitbucketClientException("No commit history found.");
        }

        public static async Task<BitbucketDataCenterCommit> GetCommit(string ownerFilter, string repositorySlug, string hash, HttpClientRetryHandler httpClientRetryHandler, CancellationToken cancellationToken = default)
        {
            if (!ownerFilter.EndsWith('/'))
            {
                ownerFilter += "/";
            }

            var url = $"rest/api/latest/{ownerFilter}repos/{repositorySlug}/commit/{hash}";

            return await BitbucketClientHelper.GetAsync<BitbucketDataCenterCommit>(url, httpClientRetryHandler, cancellationToken);
        }

        public static async Task<List<BitbucketRepositoryContentPathChildren>> GetContent(string ownerFilter, string repositorySlug, string path, HttpClientRetryHandler httpClientRetryHandler, string? reference = null, CancellationToken cancellationToken = default)
        {
            List<BitbucketRepositoryContentPathChildren> contentList = [];
            // The reference is always placed under refs/heads, so it is read as a branch name.
            var refSubUrl = string.IsNullOrWhiteSpace(reference) ? "" : $"?at=refs/heads/{Uri.EscapeDataString(reference)}";
            var pathSubUrl = string.IsNullOrWhiteSpace(path) ? "" : $"/{DataCenterHelper.EncodePath(path)}";

            if (!ownerFilter.EndsWith('/'))
            {
                ownerFilter += "/";
            }

            string url = $"rest/api/latest/{ownerFilter}repos/{repositorySlug}/browse{pathSubUrl}{refSubUrl}";
            int start = 0;

            while (true)
            {
                var hasReferenceFilter = !string.IsNullOrWhiteSpace(refSubUrl);
                var pagination = DataCenterHelper.GeneratePaginationQueryParam(null, start);
                // The pagination parameters must join an existing "at" query with "&", or start
                // the query with "?" when there is no reference.
                var requestUrl = $"{url}{(hasReferenceFilter ? "&" : "?")}{pagination}";

                var response = await BitbucketClientHelper.GetAsync<BitbucketDataCenterContentPath>(requestUrl, httpClientRetryHandler, cancellationToken);

                var mappedChildren = response.Children.Values
                    .Select(child => new BitbucketRepositoryContentPathChildren
                    {
                        Path = new BitbucketRepositoryContentPathChildren.PathDetails()
                        {
                            ToStringFormat = string.IsNullOrEmpty(response.Path.ToStringFormat) ? child.Path.ToStringFormat : response.Path.ToStringFormat + "/" + child.Path.ToStringFormat,
                            Parent = child.Path.Parent,
                            Name = child.Path.Name,
                            Components = child.Path.Components,
                            Extension = child.Path.Extension
                        },
                        Node = child.Node,
                        Type = child.Type,
                        ContentId = child.ContentId,
                        Size = child.Size
                    })
                    .ToList();
                contentList.AddRange(mappedChildren);

                if (response.Children.IsLastPage)
                {
                    break;
                }
                else if (response.Children.NextStartPage is not null)
                {
                    start = response.Children.NextStartPage ?? 0;
                }
                else
                {
                    // Without a next offset the loop would request the same page forever, so this
                    // state is treated as a service error.
                    throw new BitbucketClientException("Bitbucket service error response.IsLastPage was false and NextStartPage is null!");
                }
            }

            return contentList;
        }

        public static async Task<List<string>> GetFiles(string ownerFilter, string repositorySlug, HttpClientRetryHandler httpClientRetryHandler, string? reference = null, CancellationToken cancellationToken = default)
        {
            List<string> contentList = [];

            var refSubUrl = !string.IsNullOrWhiteSpace(reference) ? $"?at=refs/heads/{Uri.EscapeDataString(reference)}" : "";

            if (!ownerFilter.EndsWith('/'))
            {
                ownerFilter += "/";
            }

            string url = $"rest/api/latest/{ownerFilter}repos/{repositorySlug}/files{refSubUrl}";
            int start = 0;
            BitbucketDataCenterResponse<string> response;

            // The do-while sends at least one request, so a repository with no files still makes
            // one call and returns an empty list.
            do
            {
                var hasReferenceFilter = !string.IsNullOrWhiteSpace(refSubUrl);
                var pagination = DataCenterHelper.GeneratePaginationQueryParam(null, start);
                var requestUrl = $"{url}{(hasReferenceFilter ? "&" : "?")}{pagination}";

                response = await BitbucketClientHelper.GetAsync<BitbucketDataCenterResponse<string>>(requestUrl, httpClientRetryHandler, cancellationToken);
                contentList.AddRange(response.Values);

                start = response.NextStartPage ?? 0;

            } while (!response.IsLastPage && (response.Values.Count != 0 && start != 0));

            return contentList;
        }

        public static async Task<long> GetFileSize(string filePath, string ownerFilter, string repositorySlug, HttpClientRetryHandler httpClientRetryHandler, string? reference = null, CancellationToken cancellationToken = default)
        {
            var refSubUrl = !string.IsNullOrWhiteSpace(reference) ? $"?at=refs/heads/{Uri.EscapeDataString(reference)}" : "";

            if (!ownerFilter.EndsWith('/'))
            {
                ownerFilter += "/";
            }

            // The file path is inserted as given, without the per-segment encoding used for
            // directory listings.
            string url = $"rest/api/latest/{ownerFilter}repos/{repositorySlug}/browse/{filePath}{refSubUrl}";

            // The flag is true when no reference is set, so here true selects "?" and false
            // selects "&".
            var noReferenceFilter = string.IsNullOrWhiteSpace(refSubUrl);
            // The request asks the browse endpoint only for the file's size, which is read from
            // the response's Size field.
            var requestUrl = $"{url}{(noReferenceFilter ? "?" : "&")}size=true";

            var response = await BitbucketClientHelper.GetAsync<BitbucketDataCenterFileSize>(requestUrl, httpClientRetryHandler, cancellationToken);
            return response.Size;
        }
    }
}
