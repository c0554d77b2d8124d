/*
 * Builds a Gitea client from stored Gitea credentials, optionally observing a cancellation token.
 */
using Jalridex.Mddso.SourceCode.Clients.Gitea;
using Jalridex.Mddso.SourceCode.Models.Gitea;

namespace Jalridex.Mddso.SourceCode.Factories.Gitea;

public interface IGiteaClientFactory
{
    IGiteaClient CreateClient(GiteaCredentialsMessage storageCredentials, CancellationToken cancellationToken = default);
}
