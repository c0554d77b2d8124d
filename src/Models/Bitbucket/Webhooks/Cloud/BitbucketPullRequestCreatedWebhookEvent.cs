/*
 * Maps a pull-request webhook JSON payload onto the shared webhook event contract: the three
 * required nested objects are filled from their JSON names, and the overrides derive repository
 * identity, branch, user and the generic event kind from them.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text.Json.Serialization;
using Mddso.Common.Extensions;

namespace Jalridex.Mddso.SourceCode.Models.Bitbucket.Webhooks.Cloud;

public sealed record BitbucketPullRequestCreatedWebhookEvent : BitbucketWebhookEvent
{
    [JsonPropertyName("repository")]
    public required ClRepository Repository { get; init; }

    [JsonPropertyName("actor")]
    public required ClActor Actor { get; init; }

    [JsonPropertyName("pullrequest")]
    public required ClPullRequest PullRequest { get; init; }

    /// <summary>
    /// The id comes from the full name, so renaming a repository also changes its id.
    /// </summary>
    public override string RepositoryId => Repository.FullName.EncodeToBase64();

    public override string RepositoryName => Repository.FullName;

    /// <summary>
    /// The reference is the pull request's source branch, not its target.
    /// </summary>
    public override string? RepositoryReferenceName => PullRequest.Source.Branch.Name;

    /// <summary>
    /// The path is fixed at the root, since the payload carries none.
    /// </summary>
    public override string RepositoryPath => "/";

    public override string? UserName => Actor.DisplayName;

    public override GenericBitbucketEventKind GenericEventKey => GenericBitbucketEventKind.PullRequestOpened;

    public sealed record ClRepository
    {
        /// <summary>
        /// Starting the string as empty keeps it non-null, though required still forces callers to
        /// set it.
        /// </summary>
        public ClRepository()
        {
            FullName = string.Empty;
        }

        [JsonPropertyName("full_name")]
        public required string FullName { get; init; }
    }

    public sealed record ClActor
    {
        public ClActor()
        {
            DisplayName = string.Empty;
        }
        
        [JsonPropertyName("display_name")]
        public required string DisplayName { get; init; }
    }

    public sealed record ClPullRequest
    {
        [JsonPropertyName("id")]
        public int? Id { get; init; }
        
        [JsonPropertyName("source")]
        public required ClSource Source { get; init; }
    }

    public sealed record ClSource
    {
        [JsonPropertyName("branch")]
        public required ClBranch Branch { get; init; }
    }

    public sealed record ClBranch
    {
        public ClBranch()
        {
            Name = string.Empty;
        }

        [JsonPropertyName("name")]
        public required string Name { get; init; }
    }
}
