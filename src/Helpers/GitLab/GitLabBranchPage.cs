/*
 * Holds one page of branch names, with an optional total that may be null.
 */
using System.Collections.Generic;

namespace Jalridex.Mddso.SourceCode.Helpers.GitLab;

public sealed record GitLabBranchPage(List<string> BranchNames, uint? Total);
