/*
 * Handles a delete-files pipeline command; it returns no result value.
 */
namespace Jalridex.Mddso.SourceCode.Handlers.Remediations.SoftDelete;

internal interface ISoftDeleteFilesPipelineHandler
{
    Task Handle(DeleteFilesPipelineCommandRequest request, CancellationToken cancellationToken = default);
}
