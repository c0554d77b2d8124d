using Microsoft.Extensions.Logging;
using Mddso.Common.Events.Discovery;
using Mddso.Common.Exceptions;
using Mddso.Common.Helpers;
using Microsoft.Extensions.Options;
using Octokit.GraphQL;
using Octokit.GraphQL.Core;
using Octokit.GraphQL.Model;
using Jalridex.Mddso.SourceCode.Exceptions.GitHub;
using Jalridex.Mddso.SourceCode.Models.GitHub;
using GitHubClient = Octokit.GraphQL.Connection;

namespace Jalridex.Mddso.SourceCode.Helpers.GitHub;

/// <summary>
/// Builds the GraphQL queries used by the pagination helper.
/// </summary>
public class GitHubQueryHelper : IGitHubQueryHelper
{
    public GitHubQueryHelper()
    {
    }

    public ICompiledQuery<OctokitPage> GetRepositoriesQuery(ushort? pageSize, string? cursor = null)
    {
        return new Query()
            .Viewer
            .Repositories(
                first: pageSize,
                after: cursor is null ? default(Arg<string>?) : new Arg<string>(cursor),
                affiliations: null,
                ownerAffiliations: new Arg<IEnumerable<RepositoryAffiliation?>>(AllRepoAffiliations))
            .Select(connection => new OctokitPage
            {
                HasNextPage = connection.PageInfo.HasNextPage,
                EndCursor = connection.PageInfo.EndCursor,
                TotalRepositories = connection.TotalCount,
                Repositories = connection.Nodes.Select(repository => new OctokitRepository
                {
                    Id = repository.DatabaseId,
                    Name = repository.Name,
                    IsPrivate = repository.IsPrivate,
                    // An empty repository has no default branch, and a repository may have no
                    // licence: both read as "Unknown", as the REST path does.
                    DefaultBranch = repository.DefaultBranchRef.Name ?? "Unknown",
                    NameWithOwner = repository.NameWithOwner,
                    LicenseName = repository.LicenseInfo.Name ?? "Unknown",
                    Owner = repository.Owner.Login,
                    IsInOrganization = repository.IsInOrganization,
                    CreatedAt = repository.CreatedAt,
                    PushedAt = repository.PushedAt,
                    UpdatedAt = repository.UpdatedAt
                }).ToList()
            })
            .Compile();
    }
    
    /// <summary>
    /// RepositoryAffiliation cannot be null.
    /// Personal AccessToken will always use the Owner repository affiliation.
    /// If we query all repositories with an account that has two affiliations for a repository,
    /// we will have duplicate repositories since one of them is in the legacy field OwnedRepositories, another in the new one CollaboratedRepositories
    /// -> use the new affiliation types (and set null for the legacy field) to be able to choose self hosted apps that have read-only access as Collaborator:
    /// "https://github.com/orgs/community/discussions/42949"
    /// </summary>
    private static readonly IEnumerable<RepositoryAffiliation?> AllRepoAffiliations = [RepositoryAffiliation.Owner, RepositoryAffiliation.Collaborator, RepositoryAffiliation.OrganizationMember];
}
