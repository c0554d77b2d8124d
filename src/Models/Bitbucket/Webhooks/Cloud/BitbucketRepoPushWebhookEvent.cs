/*
 * Maps a Bitbucket Cloud repository push webhook payload onto the common properties of the base
 * webhook event, using JSON property names to bind the nested objects. The repository id is
 * derived only from the repository full name via EncodeToBase64. The branch name is read from the
 * first pushed change. The path is fixed to the root and the event kind is always BranchUpdated.
 * Each nested record mirrors one JSON object and has a private copy constructor for
 * with-expressions.
 */
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Text.Json.Serialization;
using Mddso.Common.Extensions;
using Jalridex.Mddso.SourceCode.Exceptions.Bitbucket;


// ReSharper disable once CheckNamespace

namespace Jalridex.Mddso.SourceCode.Models.Bitbucket.Webhooks.Cloud;

public sealed record BitbucketRepoPushWebhookEvent : BitbucketWebhookEvent
{
    [JsonPropertyName("repository")]
    public required ClRepository Repository { get; init; }

    [JsonPropertyName("actor")]
    public required ClActor Actor { get; init; }

    [JsonPropertyName("push")]
    public required ClPush Push { get; init; }

    public override string RepositoryId => Repository.FullName.EncodeToBase64();

    public override string RepositoryName => Repository.FullName;

    /// <summary>
    /// Only the first change is read: changes named "main" then "dev" yield "main". An empty
    /// Changes array, a null New or a null Name all raise the exception.
    /// </summary>
    public override string RepositoryReferenceName =>
        Push.Changes.FirstOrDefault()?.New?.Name ??
        throw new BitbucketWebhookException("Failed to deserialize BitbucketRepoPushWebhookEvent!");

    public override string RepositoryPath => "/";

    public override string UserName => Actor.DisplayName;

    public override GenericBitbucketEventKind GenericEventKey => GenericBitbucketEventKind.BranchUpdated;

    /// <summary>
    /// SetsRequiredMembers lets this copy constructor satisfy the required properties without an
    /// object initializer.
    /// </summary>
    [SetsRequiredMembers]
    private BitbucketRepoPushWebhookEvent(BitbucketRepoPushWebhookEvent original) : base(original)
    {
        Repository = original.Repository;
        Actor = original.Actor;
        Push = original.Push;
    }

    public BitbucketRepoPushWebhookEvent()
    {
    }

    #region Nested Types

    public sealed record ClRepository
    {
        [JsonPropertyName("full_name")]
        public required string FullName { get; init; }

        [SetsRequiredMembers]
        private ClRepository(ClRepository original)
        {
            FullName = original.FullName;
        }

        public ClRepository()
        {
            FullName = string.Empty;
        }
    }

    public sealed record ClActor
    {
        [JsonPropertyName("display_name")]
        public required string DisplayName { get; init; }

        [SetsRequiredMembers]
        private ClActor(ClActor original)
        {
            DisplayName = original.DisplayName;
        }

        public ClActor()
        {
            DisplayName = string.Empty;
        }
    }

    public sealed record ClPush
    {
        [JsonPropertyName("changes")]
        public required Change[] Changes { get; init; }

        [SetsRequiredMembers]
        private ClPush(ClPush original)
        {
            Changes = original.Changes;
        }

        public ClPush()
        {
            // With this empty default, RepositoryReferenceName throws unless JSON supplies at
            // least one change.
            Changes = [];
        }
    }

    public sealed record Change
    {
        [JsonPropertyName("new")]
        public required NewBranch New { get; init; }

        [SetsRequiredMembers]
        private Change(Change original)
        {
            New = original.New;
        }

        /// <summary>
        /// Unlike the other nested records, this leaves New null, which the null checks in
        /// RepositoryReferenceName handle.
        /// </summary>
        public Change()
        {
        }
    }

    public sealed record NewBranch
    {
        [JsonPropertyName("name")]
        public required string Name { get; init; }

        [SetsRequiredMembers]
        private NewBranch(NewBranch original)
        {
            Name = original.Name;
        }

        public NewBranch()
        {
            Name = string.Empty;
        }
    }

    #endregion
}
