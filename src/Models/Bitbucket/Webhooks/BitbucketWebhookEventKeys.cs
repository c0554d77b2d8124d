namespace Jalridex.Mddso.SourceCode.Models.Bitbucket.Webhooks;

/// <summary>
/// X-Event-Key values for Bitbucket Webhook events
/// See https://support.atlassian.com/bitbucket-cloud/docs/event-payloads/
/// </summary>
public static class BitbucketWebhookEventKeys
{

    /// <summary>
    /// Data Center event keys use the "repo:" and "pr:" forms, and the Cloud keys below differ, so
    /// both sets must be matched.
    /// </summary>
    public const string RepoRefsChanged = "repo:refs_changed"; //Data Server
    public const string PrOpened = "pr:opened";

    public const string RepoPush = "repo:push"; //Cloud
    public const string PullRequestCreated = "pullrequest:created";
    public const string PullRequestFulfilled = "pullrequest:fulfilled";
}
