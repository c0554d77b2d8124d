// Stand-in for Gitea (/api/v1/) (part of stubs/VcsServer), not part of the product: the calls the
// service makes, answered from the repository store.
namespace Vcs;

public static class GiteaRoutes
{
    public static IEndpointRouteBuilder MapGiteaRoutes(this IEndpointRouteBuilder app) => app;
}
