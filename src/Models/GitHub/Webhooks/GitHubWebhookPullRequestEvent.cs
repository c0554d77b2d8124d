using System.Text.Json.Serialization;

namespace Jalridex.Mddso.SourceCode.Models.GitHub.Webhooks;

public sealed record GitHubWebhookPullRequestEvent : GitHubWebhookEvent
{
    public override string EventType => "pull_request";

    [JsonPropertyName("pull_request")]
    public required GitHubPullRequestDto PullRequest { get; init; }

    /// <summary>
    /// A merged pull request scans the branch it was merged into; any other one scans its own
    /// branch.
    /// </summary>
    public override string TargetRef => PullRequest.Merged ? PullRequest.Base.Ref : PullRequest.Head.Ref;
}
