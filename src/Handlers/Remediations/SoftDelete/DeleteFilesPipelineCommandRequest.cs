/*
 * Wraps one scan composite as the input of a pipeline-level delete-files command.
 */
using Mddso.Common.Data.Composites;

namespace Jalridex.Mddso.SourceCode.Handlers.Remediations.SoftDelete;

internal sealed class DeleteFilesPipelineCommandRequest
{
    public required ScanCompositeBase.ScanComposite Scan { get; init; }
}
