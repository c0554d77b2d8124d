/*
 * Extends the shared discovery storage message with a source string; the generic form also carries
 * credentials of any CredentialsMessage subtype.
 */
using Mddso.Common.Events;
using Mddso.Common.Services.Interfaces.ServiceSpecific;
using Jalridex.Mddso.SourceCode.Models.GitLab;

namespace Jalridex.Mddso.SourceCode.Models;

public class SourceCodeDiscoveryStorageMessage : DiscoveryStorageMessage
{
    public required string Source { get; init; }
}

public class SourceCodeDiscoveryStorageMessage<T> : SourceCodeDiscoveryStorageMessage
    where T : CredentialsMessage
{
    public required T Credentials { get; init; }
}
