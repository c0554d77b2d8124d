/*
 * Lists the branches of an SVN repository. It sends a WebDAV PROPFIND for the repository folder,
 * parses the multistatus XML into branch names, then hands those names to the shared
 * search-and-paginate helper. Folder entries below the repository become branches, sorted by name.
 * If any file entry appears at that level, the listing is reported as a single "trunk" branch.
 * Wrong credentials and an empty branch list give Failure, a search that matches nothing gives
 * Success with no references, and exceptions give Error.
 */
using System.Xml.Linq;
using Mddso.Common.Services.Interfaces.ServiceSpecific;
using Mddso.Common.Services.Interfaces.ServiceSpecific.Strategies;
using Jalridex.Mddso.SourceCode.Clients.Svn;
using Jalridex.Mddso.SourceCode.Models.Svn;
using Mddso.Common.Helpers;
using Mddso.Common.Mediator.Integrations.Discovery.EnumerateReferences;
using Mddso.Common.RpcResponses;
using Microsoft.Extensions.Logging;
using jalridex.mdss.eventbus.common;

namespace Jalridex.Mddso.SourceCode.Handlers.Svn;

internal class SvnEnumerateReferencesStrategy : IEnumerateReferencesStrategy
{
    private readonly ISvnClient _svnClient;
    private readonly ILogger<SvnEnumerateReferencesStrategy> _logger;

    public SvnEnumerateReferencesStrategy(
        ISvnClient svnClient,
        ILogger<SvnEnumerateReferencesStrategy> logger)
    {
        _svnClient = svnClient;
        _logger = logger;
    }

    public async Task<EnumerateRepositoryReferenceResponse> EnumerateReferences(
        EnumerateRepositositoryReferencesQueryRequest request,
        CredentialsMessage credentials,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var enumerateBranchesEvent = request.EnumerateRepositoryReferencesEvent;

        // Only SVN credentials can authenticate the PROPFIND. Any other CredentialsMessage
        // subtype, or null, fails here before any request is sent.
        if (credentials is not SvnCredentialsMessage svnCredentials)
        {
            _logger.LogError("{ErrorMessage}", "Failed to parse the provided credentials. Please verify the credentials format is correct.");
            return new EnumerateRepositoryReferenceResponse
            {
                Result = RpcResponse.ResultType.Failure,
                ResponseMessage = "Failed to parse the provided credentials. Please verify the credentials format is correct."
            };
        }

        try
        {
            var repositoryId = enumerateBranchesEvent.RepositoryId;
            // A null decode becomes an empty string. The request path then becomes "/", while an
            // id decoding to "/repo" requests "repo/". The trailing slash asks for the folder's
            // children.
            var decodedPath = MetadataHelper.GetRepoNativeId(repositoryId) ?? string.Empty;
            var adjustedPath = decodedPath.TrimStart('/') + '/';
            var propFindXml = await _svnClient.SendPropFindRequest(svnCredentials, adjustedPath, cancellationToken);

            // The decoded path, leading slash included, is what ParseBranches compares against
            // each href.
            var (branches, defaultBranchName) = ParseBranches(propFindXml, decodedPath);

            // ParseBranches returns an empty list only when the response had no folder or file
            // entries beyond the repository itself. A single file entry yields the "trunk" branch
            // instead.
            if (branches.Count == 0)
            {
                _logger.LogError("No branches found for repository: {RepositoryId}", repositoryId);
                return new EnumerateRepositoryReferenceResponse
                {
                    Result = RpcResponse.ResultType.Failure,
                    ResponseMessage = "No branches found for repository: " + repositoryId
                };
            }

            var searchQuery = enumerateBranchesEvent.Search;

            var searchAndPaginate = ReferenceSearchHelper.SearchAndPaginate(
                branches.Select(b => b.Name),
                searchQuery,
                enumerateBranchesEvent.Pagination
            );

            // A search that matched nothing is answered as Success with a hint message rather than
            // as a Failure.
            if (!string.IsNullOrWhiteSpace(searchQuery) && searchAndPaginate.Total == 0)
            {
                return new EnumerateRepositoryReferenceResponse
                {
                    Result = RpcResponse.ResultType.Success,
                    DefaultReference = defaultBranchName,
                    References = [],
                    TotalReferences = 0,
                    ResponseMessage = "No references match your search criteria. Please try different search terms."
                };
            }

            // DefaultReference is worked out before search and paging, so it may be missing from
            // the returned page.
            return new EnumerateRepositoryReferenceResponse
            {
                Result = RpcResponse.ResultType.Success,
                DefaultReference = defaultBranchName,
                References = searchAndPaginate.Page,
                TotalReferences = searchAndPaginate.Total
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Unexpected error occurred when enumerating SVN branches");
            return new EnumerateRepositoryReferenceResponse
            {
                Result = RpcResponse.ResultType.Error,
                ResponseMessage = "Unexpected error occurred when enumerating SVN branches. Error: " + ex.Message
            };
        }
    }

    private static (List<SvnBranch> branches, string? defaultBranch) ParseBranches(string xml, string repositoryId)
    {
        var doc = XDocument.Parse(xml);
        // Uses the namespace bound to prefix "D" on the root element. GetNamespaceOfPrefix returns
        // null when the prefix is undeclared, so "DAV:" is used then, and also when there is no
        // root.
        var dav = doc.Root?.GetNamespaceOfPrefix("D") ?? XNamespace.Get("DAV:");
        // Entries whose href is missing or blank are dropped before the loop.
        var responses = doc.Descendants(dav + "response").Where(r => !string.IsNullOrWhiteSpace(r.Element(dav + "href")?.Value)).ToList();

        var branches = new List<SvnBranch>();
        var scanFiles = false;

        foreach (var response in responses)
        {
            // Trimming slashes on both ends turns "/repo/trunk/" into "repo/trunk", which the
            // prefix slicing below relies on.
            var href = response.Element(dav + "href")?.Value.Trim('/');
            if (string.IsNullOrWhiteSpace(href)) continue;

            var propstat = response.Element(dav + "propstat");
            var prop = propstat?.Element(dav + "prop");
            // Entries without propstat/prop are skipped, and only the first propstat of each entry
            // is examined.
            if (prop == null) continue;
            var isCollection = prop.Element(dav + "resourcetype")?.Element(dav + "collection") != null;

            // The prefix check and the slicing both use the trimmed id, so the root id "/" keeps
            // each href whole and "repo/trunk" under id "/repo" becomes "trunk".
            var normalizedPath = href.StartsWith(repositoryId.Trim('/'))
                ? href[repositoryId.Trim('/').Length..].Trim('/')
                : href.Trim('/');

            var segments = normalizedPath.Split('/');
            // Skips the entry for the repository folder itself, e.g. id "/repo" with last segment
            // "repo", or with nothing left once the id is sliced off.
            if (normalizedPath.Length == 0 || repositoryId == "/" + segments[^1]) continue;
            // A folder becomes a branch named after its last segment while keeping its full
            // relative path, e.g. "branches/dev" gives Name "dev".
            if (isCollection)
            {
                branches.Add(new SvnBranch
                {
                    Name = segments[^1],
                    Path = normalizedPath
                });
            }
            else
            {
                // One file anywhere in the listing changes the whole result below.
                scanFiles = true;
            }
        }

        string defaultBranchName;
        // With files present, the folders collected so far are discarded and the repository root,
        // Path "", stands as the only branch, "trunk".
        if (scanFiles)
        {
            branches = [new SvnBranch { Name = "trunk", Path = "" }];
            defaultBranchName = "trunk";
        }
        else
        {
            // The default is the first name after sorting, e.g. "branches", "tags", "trunk" gives
            // "branches". With no folders the list stays empty and the default falls back to
            // "trunk", but the caller then returns Failure.
            branches = branches.OrderBy(b => b.Name).ToList();
            defaultBranchName = branches.FirstOrDefault()?.Name ?? "trunk";
        }
        return (branches, defaultBranchName);
    }
}
