// Stand-in for GitLab (REST v4 under /api/v4/) (part of stubs/VcsServer), not part of the product: the calls the
// service makes, answered from the repository store.
namespace Vcs;

public static class GitLabRoutes
{
    public static IEndpointRouteBuilder MapGitLabRoutes(this IEndpointRouteBuilder app) => app;
}
