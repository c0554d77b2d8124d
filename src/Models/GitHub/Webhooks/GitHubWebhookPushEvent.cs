using System.Text.Json.Serialization;

namespace Jalridex.Mddso.SourceCode.Models.GitHub.Webhooks;

public sealed record GitHubWebhookPushEvent : GitHubWebhookEvent
{
    private const string BranchPrefix = "refs/heads/";

    public override string EventType => "push";

    /// <summary>
    /// The full name of the pushed reference, e.g. refs/heads/main.
    /// </summary>
    [JsonPropertyName("ref")]
    public required string Ref { get; init; }

    public override string TargetRef => Ref.StartsWith(BranchPrefix, StringComparison.Ordinal) ? Ref[BranchPrefix.Length..] : Ref;
}
