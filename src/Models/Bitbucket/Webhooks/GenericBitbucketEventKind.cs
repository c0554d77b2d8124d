namespace Jalridex.Mddso.SourceCode.Models.Bitbucket.Webhooks;

/// <summary>
/// Canonical events we care about for scanning decisions.
/// </summary>
public enum GenericBitbucketEventKind
{
    /// <summary>
    /// Both the Data Center and Cloud event keys map onto these kinds.
    /// </summary>
    BranchUpdated,
    PullRequestOpened,
    PullRequestMerged
}
