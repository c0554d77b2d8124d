// Extensions/ServiceExtensions.cs imports this namespace; no Azure DevOps handler interface
// lives in it.
namespace Jalridex.Mddso.SourceCode.Handlers.AzureDevOps.Interfaces
{
}
