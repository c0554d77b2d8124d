using System.Text.Json.Serialization;

namespace Jalridex.Mddso.SourceCode.Models.GitHub.Webhooks;

public sealed record GitHubWebhookBranchCreatedEvent : GitHubWebhookEvent
{
    public override string EventType => "create";

    /// <summary>
    /// The name of the created branch.
    /// </summary>
    [JsonPropertyName("ref")]
    public required string Ref { get; init; }

    public override string TargetRef => Ref;
}
