// Stand-in for Bitbucket Data Center (/rest/api/latest/) and Cloud (/2.0/) (part of stubs/VcsServer), not part of the product: the calls the
// service makes, answered from the repository store.
namespace Vcs;

public static class BitbucketRoutes
{
    public static IEndpointRouteBuilder MapBitbucketRoutes(this IEndpointRouteBuilder app) => app;
}
