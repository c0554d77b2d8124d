/*
 * Maps the JSON body of a Bitbucket Data Center refs-changed webhook onto nested records and
 * exposes it through the BitbucketWebhookEvent overrides. System.Text.Json fills the records by
 * their JsonPropertyName names. The overrides derive an id, names, a reference and a user from
 * those records each time they are read. A payload with an empty changes array, or a non-normal
 * project with no owner, still deserializes and fails only when the matching property is read.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Text.Json.Serialization;
using Mddso.Common.Extensions;
using Jalridex.Mddso.SourceCode.Exceptions.Bitbucket;

namespace Jalridex.Mddso.SourceCode.Models.Bitbucket.Webhooks.DataCenter;

public sealed record BitbucketRefsChangedWebhookEvent : BitbucketWebhookEvent
{
    [JsonPropertyName("repository")]
    public required ClRepository Repository { get; init; }

    [JsonPropertyName("actor")]
    public required ClActor Actor { get; init; }

    [JsonPropertyName("changes")]
    public required Change[] Changes { get; init; } = [];


    public override string RepositoryId
    {
        get
        {
            // Any project type other than NORMAL, compared case-insensitively, is treated as a
            // personal project: it goes under "users" and is keyed by the owner's slug rather than
            // the project key.
            var isNormalProject = Repository.Project.Type.Equals("NORMAL", StringComparison.OrdinalIgnoreCase);
            var project = isNormalProject ? "projects" : "users";
            var owner = isNormalProject
                ? Repository.Project.Key
                : Repository.Project.Owner?.Slug
                  ?? throw new InvalidOperationException("Owner slug is null for non-normal project type.");
            var slug = Repository.Slug;

            // Each segment is escaped so a slash or space in a key or slug cannot add a path
            // segment. For example, key ABC and slug "my repo" give "projects/ABC/my%20repo"
            // before encoding.
            var id = $"{project}/{Uri.EscapeDataString(owner)}/{Uri.EscapeDataString(slug)}";
            return id.EncodeToBase64();
        }
    }

    /// <summary>
    /// Always uses the project key, even for personal projects, so this can differ from the owner
    /// used in RepositoryId.
    /// </summary>
    public override string RepositoryName => Repository.Project.Key + "/" + Repository.Name;

    /// <summary>
    /// Only the first change is read and later refs in the event are ignored; an empty array
    /// throws.
    /// </summary>
    public override string RepositoryReferenceName =>
        Changes.FirstOrDefault()?.Ref.DisplayId
        ?? throw new BitbucketWebhookException("Failed to deserialize BitbucketRefsChangedWebhookEvent!");

    public override string RepositoryPath => "/";

    public override string UserName => Actor.DisplayName;

    /// <summary>
    /// Every refs-changed event is reported as a branch update, whatever kind of ref changed.
    /// </summary>
    public override GenericBitbucketEventKind GenericEventKey => GenericBitbucketEventKind.BranchUpdated;

    public sealed record ClRepository
    {
        [JsonPropertyName("slug")]
        public required string Slug { get; init; } = string.Empty;

        [JsonPropertyName("name")]
        public required string Name { get; init; } = string.Empty;

        [JsonPropertyName("project")]
        public required ClProject Project { get; init; }
    }

    public sealed record ClProject
    {
        [JsonPropertyName("key")]
        public required string Key { get; init; } = string.Empty;

        [JsonPropertyName("name")]
        public required string Name { get; init; } = string.Empty;

        [JsonPropertyName("type")]
        public required string Type { get; init; } = string.Empty;

        /// <summary>
        /// Nullable because only non-normal projects need it; RepositoryId throws if it is absent
        /// for one.
        /// </summary>
        [JsonPropertyName("owner")]
        public ClOwner? Owner { get; init; }
    }

    public sealed record ClOwner
    {
        [JsonPropertyName("slug")]
        public required string Slug { get; init; } = string.Empty;
    }

    public sealed record ClActor
    {
        [JsonPropertyName("displayName")]
        public required string DisplayName { get; init; } = string.Empty;
    }

    public sealed record Change
    {
        [JsonPropertyName("ref")]
        public required ClRef Ref { get; init; }
    }

    public sealed record ClRef
    {
        [JsonPropertyName("displayId")]
        public required string DisplayId { get; init; } = string.Empty;
    }
}
