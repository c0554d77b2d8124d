/*
 * Models the JSON payload of a Bitbucket Data Center "pull request opened" webhook for
 * System.Text.Json and maps it onto the generic BitbucketWebhookEvent properties. Every repository
 * value is read from the pull request's source ref (fromRef), not its target. RepositoryId builds
 * a type/key/slug path and passes it through EncodeToBase64. The getter can throw when the project
 * is not "NORMAL" and has no owner.
 */
using System.Text.Json.Serialization;
using Mddso.Common.Extensions;

namespace Jalridex.Mddso.SourceCode.Models.Bitbucket.Webhooks.DataCenter;

public sealed record BitbucketPullRequestOpenedWebhookEvent : BitbucketWebhookEvent
{
    [JsonPropertyName("pullRequest")]
    public required DataCenterPullRequest PullRequest { get; init; }

    [JsonPropertyName("actor")]
    public required DataCenterActor Actor { get; init; }

    public override GenericBitbucketEventKind GenericEventKey => GenericBitbucketEventKind.PullRequestOpened;

    public override string RepositoryId
    {
        get
        {
            // The comparison ignores case. Any other value, including an empty type, is handled as
            // a personal repository keyed by its owner's slug.
            bool isNormalProjectType = PullRequest.FromRef.Repository.Project.Type.Equals(
                "NORMAL",
                StringComparison.OrdinalIgnoreCase
            );
            string projectType = isNormalProjectType ? "projects" : "users";
            // Example: type "normal", key "ABC" and slug "my repo" give "projects/ABC/my%20repo".
            // A personal repository without an owner throws InvalidOperationException rather than
            // returning an id.
            string projectKey = isNormalProjectType
                ? PullRequest.FromRef.Repository.Project.Key
                : (
                    PullRequest.FromRef.Repository.Project.Owner?.Slug
                    ?? throw new InvalidOperationException("Owner slug is null for non-normal project type.")
                );
            string repoSlug = PullRequest.FromRef.Repository.Slug;
            // Each segment is escaped on its own, so a '/' or space inside a key or slug cannot
            // change the three-part path.
            string rawId = $"{projectType}/{Uri.EscapeDataString(projectKey)}/{Uri.EscapeDataString(repoSlug)}";

            return rawId.EncodeToBase64();
        }
    }

    /// <summary>
    /// This uses the project key even for personal repositories, and the display name rather than
    /// the slug.
    /// </summary>
    public override string RepositoryName => PullRequest.FromRef.Repository.Project.Key + "/" + PullRequest.FromRef.Repository.Name;

    public override string RepositoryReferenceName => PullRequest.FromRef.DisplayId;

    /// <summary>
    /// Always reports the repository root.
    /// </summary>
    public override string RepositoryPath => "/";

    public override string UserName => Actor.DisplayName;

    public sealed record DataCenterPullRequest
    {
        [JsonPropertyName("id")]
        public int? Id { get; init; }

        [JsonPropertyName("fromRef")]
        public required FromRef FromRef { get; init; }
    }

    public sealed record FromRef
        {
            [JsonPropertyName("id")]
            public required string RefId { get; init; } = string.Empty;

            [JsonPropertyName("displayId")]
            public required string DisplayId { get; init; } = string.Empty;

            [JsonPropertyName("repository")]
            public required DataCenterRepository Repository { get; init; }
        }

    public sealed record DataCenterRepository
    {
        [JsonPropertyName("slug")]
        public required string Slug { get; init; } = string.Empty;

        [JsonPropertyName("name")]
        public required string Name { get; init; } = string.Empty;

        [JsonPropertyName("project")]
        public required DataCenterProject Project { get; init; }
    }

    public sealed record DataCenterProject
    {
        [JsonPropertyName("key")]
        public required string Key { get; init; } = string.Empty;

        [JsonPropertyName("name")]
        public required string Name { get; init; } = string.Empty;

        [JsonPropertyName("type")]
        public required string Type { get; init; } = string.Empty;

        /// <summary>
        /// The owner is optional and is read only for projects whose type is not "NORMAL".
        /// </summary>
        [JsonPropertyName("owner")]
        public DataCenterOwner? Owner { get; init; }
    }

    public sealed record DataCenterOwner
    {
        [JsonPropertyName("slug")]
        public required string Slug { get; init; } = string.Empty;
    }

    public sealed record DataCenterActor
    {
        [JsonPropertyName("displayName")]
        public required string DisplayName { get; init; } = string.Empty;
    }
}
