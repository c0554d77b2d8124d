/*
 * Applies a soft-delete remediation to batches of file records, with one entry point for regular
 * files and one for image archive files. Both share the same inputs: untyped credentials plus
 * flags that choose whether allowed and blocked files fall in scope.
 */
using Mddso.Common.Data.Projections;
using Mddso.Common.Models;
using jalridex.mdss.database.common;
using File = jalridex.mdss.database.common.File;

namespace Jalridex.Mddso.SourceCode.Handlers.Remediations.SoftDelete;

internal interface ISoftDeleteOperator
{
    Task ProcessRegularFiles(
        object credentials,
        List<File> files,
        AdditionalProperties additionalProperties,
        SoftDeleteRemediation softDeleteRemediation,
        bool applyToAllowed,
        bool applyToBlocked,
        CancellationToken cancellationToken);

    Task ProcessImageArchiveFiles(
        object credentials,
        List<File> files,
        AdditionalProperties additionalProperties,
        SoftDeleteRemediation softDeleteRemediation,
        bool applyToAllowed,
        bool applyToBlocked,
        CancellationToken cancellationToken);
}
