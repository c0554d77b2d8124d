/*
 * Builds an Azure DevOps client from a credentials message; the cancellation token defaults to
 * none when omitted.
 */
using Jalridex.Mddso.SourceCode.Clients.AzureDevOps;
using Jalridex.Mddso.SourceCode.Models.AzureDevOps;

namespace Jalridex.Mddso.SourceCode.Factories.AzureDevOps;

public interface IAzureDevOpsClientFactory
{
    IAzureDevOpsClient CreateClient(AzureDevOpsCredentialsMessage credentials, CancellationToken cancellationToken = default);
}
