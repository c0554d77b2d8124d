using MediatR;
using Mddso.Common.Events;
using Mddso.Common.Models;
using Jalridex.Mddso.SourceCode.Models;


namespace Jalridex.Mddso.SourceCode.Mediator.RetryDownloadInformation;


/// <summary>
/// MediatR request, handled by RetryDownloadInfoCommandHandler. The StorageMessage must be the
/// credentials-typed subclass that matches ProtocolType, or the handler throws.
/// </summary>
public sealed class RetryDownloadInfoCommandRequest: IRequest<RetryDownloadInfoCommandResponse>
{
    /// <summary>
    /// The event containing the message from the Discovery Engine to retry retrieval form.
    /// </summary>
    public required GenerateDownloadObjectInformationRpcEvent GenerateDownloadObjectInformationEvent { get; init; }
    
    /// <summary>
    /// Base storage for the source code discovery event.
    /// </summary>
    public required SourceCodeDiscoveryStorageMessage StorageMessage { get; init; }
    
    /// <summary>
    /// Picks the regeneration path. Only GitHub and Bitbucket are accepted.
    /// </summary>
    public required ProtocolType ProtocolType { get; init; }
}
