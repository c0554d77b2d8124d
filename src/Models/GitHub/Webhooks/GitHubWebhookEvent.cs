using System.Text.Json.Serialization;

namespace Jalridex.Mddso.SourceCode.Models.GitHub.Webhooks;

/// <summary>
/// A GitHub webhook payload. EventType is GitHub's event name (the X-GitHub-Event header); each
/// subclass gives its own, so it is known without a payload.
/// </summary>
public abstract record GitHubWebhookEvent
{
    public abstract string EventType { get; }

    [JsonPropertyName("repository")]
    public required GitHubWebhookRepository Repository { get; init; }

    /// <summary>
    /// GitHub's own id of the repository the event happened in.
    /// </summary>
    public string TargetRepositoryId => Repository.Id.ToString();

    public string TargetRepositoryName => Repository.Name;

    /// <summary>
    /// The branch to scan.
    /// </summary>
    public abstract string TargetRef { get; }
}

public sealed record GitHubWebhookRepository
{
    [JsonPropertyName("id")]
    public required long Id { get; init; }

    [JsonPropertyName("name")]
    public required string Name { get; init; }
}
