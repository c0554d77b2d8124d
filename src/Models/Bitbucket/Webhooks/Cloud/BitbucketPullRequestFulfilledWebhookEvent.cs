/*
 * Models the JSON body of a Bitbucket Cloud pull-request-fulfilled webhook as nested records read
 * through System.Text.Json property names. The overrides map it onto the base event's generic
 * fields, taking repository and branch from the pull request's destination side and the user from
 * the actor, and report the event as a merge.
 */
using System.Text.Json.Serialization;

using Mddso.Common.Extensions;

namespace Jalridex.Mddso.SourceCode.Models.Bitbucket.Webhooks.Cloud;

public sealed record BitbucketPullRequestFulfilledWebhookEvent : BitbucketWebhookEvent
{
    [JsonPropertyName("repository")]
    public required ClRepository Repository { get; init; }

    [JsonPropertyName("actor")]
    public required ClActor Actor { get; init; }

    [JsonPropertyName("pullrequest")]
    public required ClPullRequest PullRequest { get; init; }

    /// <summary>
    /// The id comes from Base64-encoding the destination repository's full name, so two events for
    /// the same repository yield the same id.
    /// </summary>
    public override string RepositoryId => PullRequest.Destination.Repository.FullName.EncodeToBase64();

    public override string RepositoryName => PullRequest.Destination.Repository.FullName;

    /// <summary>
    /// Destination is the branch the pull request merged into, not the source branch.
    /// </summary>
    public override string RepositoryReferenceName => PullRequest.Destination.Branch.Name;

    public override string RepositoryPath => "/";

    public override string UserName => Actor.DisplayName;

    public override GenericBitbucketEventKind GenericEventKey => GenericBitbucketEventKind.PullRequestMerged;

    public sealed record ClActor
    {
        [JsonPropertyName("display_name")]
        public required string DisplayName { get; init; } = string.Empty;
    }

    public sealed record ClPullRequest
    {
        [JsonPropertyName("id")]
        public int? Id { get; init; }

        [JsonPropertyName("source")]
        public required ClSource Source { get; init; }

        [JsonPropertyName("destination")]
        public required ClSource Destination { get; init; }
    }

    public sealed record ClSource
    {
        [JsonPropertyName("branch")]
        public required ClBranch Branch { get; init; }

        [JsonPropertyName("repository")]
        public required ClRepository Repository { get; init; }
    }

    public sealed record ClRepository
    {
        [JsonPropertyName("full_name")]
        public required string FullName { get; init; } = string.Empty;
    }

    public sealed record ClBranch
    {
        [JsonPropertyName("name")]
        public required string Name { get; init; } = string.Empty;
    }
}
