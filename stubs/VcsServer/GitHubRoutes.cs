// Stand-in for GitHub (REST under /api/v3/ and GraphQL) (part of stubs/VcsServer), not part of the product: the calls the
// service makes, answered from the repository store.
namespace Vcs;

public static class GitHubRoutes
{
    public static IEndpointRouteBuilder MapGitHubRoutes(this IEndpointRouteBuilder app) => app;
}
