/*
 * Picks and builds an integration client for a protocol type and credentials.
 */
using Mddso.Common.Models;
using Mddso.Common.Services.Interfaces.ServiceSpecific;

namespace Jalridex.Mddso.SourceCode.Integrations;

public interface IIntegrationClientFactory
{
    IIntegrationClient CreateClient(ProtocolType protocolType, CredentialsMessage credentials);
}
