// Stand-in for Azure DevOps (/{organization}/{project}/_apis/) (part of stubs/VcsServer), not part of the product: the calls the
// service makes, answered from the repository store.
namespace Vcs;

public static class AzureDevOpsRoutes
{
    public static IEndpointRouteBuilder MapAzureDevOpsRoutes(this IEndpointRouteBuilder app) => app;
}
