using System.Text.Json.Serialization;

namespace Jalridex.Mddso.SourceCode.Models.GitLab.Webhooks;

/// <summary>
/// A GitLab webhook payload. Each concrete subclass handles one object_kind, which its EventType
/// returns; WebhookHelper finds the subclass by that value.
/// </summary>
public abstract class GitLabWebhookEvent
{
    public abstract string EventType { get; }

    /// <summary> The GitLab project id. </summary>
    public abstract string SourceRepositoryId { get; }

    /// <summary> The project's path with namespace, as the repository listing names it. </summary>
    public abstract string SourceRepositoryName { get; }

    /// <summary> The branch or tag name. </summary>
    public abstract string SourceRepositoryReference { get; }

    /// <summary> The whole repository is scanned. </summary>
    public string SourceRepositoryPath => "/";

    public sealed class GitLabProjectInfo
    {
        [JsonPropertyName("id")]
        public long Id { get; init; }

        [JsonPropertyName("path_with_namespace")]
        public string PathWithNamespace { get; init; } = string.Empty;
    }
}

/// <summary>
/// A push to a branch (object_kind "push"); GitLab also sends it when a branch is created.
/// </summary>
public sealed class GitLabPushWebhookEvent : GitLabWebhookEvent
{
    private const string BranchPrefix = "refs/heads/";

    public override string EventType => "push";

    [JsonPropertyName("ref")]
    public string Ref { get; init; } = string.Empty;

    [JsonPropertyName("project")]
    public GitLabProjectInfo Project { get; init; } = new();

    public override string SourceRepositoryId => Project.Id.ToString();

    public override string SourceRepositoryName => Project.PathWithNamespace;

    public override string SourceRepositoryReference =>
        Ref.StartsWith(BranchPrefix, StringComparison.Ordinal) ? Ref[BranchPrefix.Length..] : Ref;
}

/// <summary>
/// A merge request event (object_kind "merge_request"); the source project and branch are scanned.
/// </summary>
public sealed class GitLabMergeRequestWebhookEvent : GitLabWebhookEvent
{
    public override string EventType => "merge_request";

    [JsonPropertyName("object_attributes")]
    public MergeRequestAttributes ObjectAttributes { get; init; } = new();

    public override string SourceRepositoryId => ObjectAttributes.SourceProjectId.ToString();

    public override string SourceRepositoryName => ObjectAttributes.Source.PathWithNamespace;

    public override string SourceRepositoryReference => ObjectAttributes.SourceBranch;

    public sealed class MergeRequestAttributes
    {
        [JsonPropertyName("source_project_id")]
        public long SourceProjectId { get; init; }

        [JsonPropertyName("source_branch")]
        public string SourceBranch { get; init; } = string.Empty;

        [JsonPropertyName("source")]
        public GitLabProjectInfo Source { get; init; } = new();
    }
}
