/*
 * Decides from a workflow's source-code soft-delete flags whether the remediation applies, and
 * builds its settings when it does.
 */
using Mddso.Common.Data.Entities;
using Mddso.Common.Models;

namespace Jalridex.Mddso.SourceCode.Handlers.Remediations.SoftDelete
{
    public static class SoftDeleteHelper
    {
        /// <summary>
        /// Returns a new enabled remediation with a fixed commit message if either flag is set, for
        /// example Allowed false and Blocked true; otherwise it returns null.
        /// </summary>
        public static SoftDeleteRemediation? GetSoftDeleteRemediation(Workflow workflow)
        {
            var softDeleteRemediation = workflow.FileRemediations.SourceCode.Allowed.SoftDelete || workflow.FileRemediations.SourceCode.Blocked.SoftDelete;
            if (softDeleteRemediation)
            {
                return new SoftDeleteRemediation
                {
                    IsEnabled = true,
                    CommitMessage = $"MetaDefender Software Supply Chain - {nameof(SoftDeleteRemediation)}"
                };
            }
            return null;
        }
    }
}
