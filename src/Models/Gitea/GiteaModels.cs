using System;
using System.Text.Json.Serialization;
using Mddso.Common.Helpers;
using Mddso.Common.Services.Interfaces.ServiceSpecific;
using Mddso.Common.Exceptions;

namespace Jalridex.Mddso.SourceCode.Models.Gitea;

/// <summary>
/// Represents a Gitea repository model.
/// </summary>
[Serializable]
public sealed record GiteaRepo
{
    [JsonPropertyName("id")]
    public required int Id { get; init; }

    [JsonPropertyName("name")]
    public required string Name { get; init; }

    [JsonPropertyName("full_name")]
    public required string FullName { get; init; }

    [JsonPropertyName("private")]
    public bool Private { get; init; }

    [JsonPropertyName("default_branch")]
    public string? DefaultBranch { get; init; }

    [JsonPropertyName("created_at")]
    public DateTime? CreatedAt { get; init; }

    [JsonPropertyName("updated_at")]
    public DateTime? UpdatedAt { get; init; }

    [JsonPropertyName("empty")]
    public bool Empty { get; init; }
}

/// <summary>
/// Represents a Gitea branch model.
/// </summary>
[Serializable]
public sealed record GiteaBranch
{
    [JsonPropertyName("name")]
    public required string Name { get; init; }

    /// <summary>
    /// Null when the response omits the commit, so callers must check it.
    /// </summary>
    [JsonPropertyName("commit")]
    public GiteaCommitInfo? Commit { get; init; }

    [JsonPropertyName("protected")]
    public bool Protected { get; init; }

    [JsonPropertyName("user_can_push")]
    public bool UserCanPush { get; init; }

    [JsonPropertyName("user_can_merge")]
    public bool UserCanMerge { get; init; }
}

/// <summary>
/// Commit information embedded in branches
/// </summary>
[Serializable]
public sealed record GiteaCommitInfo
{
    /// <summary>
    /// The API's "id" here is the commit SHA, not a numeric id, and may be absent.
    /// </summary>
    [JsonPropertyName("id")]
    public string? CommitSha { get; init; }
}

/// <summary>
/// Base class for all Gitea credentials.
/// </summary>
[JsonPolymorphic(TypeDiscriminatorPropertyName = "CredentialsType")]
[JsonDerivedType(typeof(GiteaPersonalTokenCredentialsMessage), (int)CredentialsType.PersonalToken)]
public abstract record GiteaCredentialsMessage(
    CredentialsType CredentialsType, 
    string Domain
    ) : CredentialsMessage(CredentialsType);

/// <summary>
/// Represents the secret type for Personal Access Token credentials.
/// </summary>
[Serializable]
public sealed record GiteaPersonalTokenSecret(string AccessToken);

/// <summary>
/// Represents a Gitea Personal Access Token credentials message.
/// </summary>
[Serializable]
public sealed record GiteaPersonalTokenCredentialsMessage(
    string Domain,
    GiteaPersonalTokenSecret Secret
    ) : GiteaCredentialsMessage(CredentialsType.PersonalToken, Domain)
{
    /// <summary>
    /// Re-declaring the positional Secret as an explicit property lets the converter attribute
    /// apply to the property, which System.Text.Json reads.
    /// </summary>
    [JsonConverter(typeof(JsonStringConverter<GiteaPersonalTokenSecret>))]
    public GiteaPersonalTokenSecret Secret { get; init; } = Secret;

    /// <summary>
    /// Excluded from JSON so the token is written only inside Secret. Deserialization can still
    /// leave Secret null despite its non-nullable type, so reading this throws
    /// InvalidCredentialsPayloadException instead of returning null.
    /// </summary>
    [JsonIgnore]
    public string AccessToken =>
        Secret?.AccessToken
        ?? throw new InvalidCredentialsPayloadException(typeof(GiteaPersonalTokenCredentialsMessage), nameof(Secret));

    /// <summary>
    /// The token is masked, so a logged or interpolated message does not expose it.
    /// </summary>
    public override string ToString() => $"{nameof(GiteaPersonalTokenCredentialsMessage)} {{ Domain = {Domain}, Secret = *** }}";
}
