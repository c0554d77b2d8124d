/*
 * Handles a single delete-file command request and answers with an RPC response.
 */
using jalridex.mdss.eventbus.common;

namespace Jalridex.Mddso.SourceCode.Handlers.Remediations.SoftDelete;

internal interface ISoftDeleteFileHandler
{
    Task<RpcResponse> Handle(DeleteFileCommandRequest request, CancellationToken cancellationToken = default);
}
