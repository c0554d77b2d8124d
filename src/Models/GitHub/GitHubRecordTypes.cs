/*
 * Defines the message records that carry GitHub credentials, plus the repository directory and
 * page records. A credentials message is read polymorphically: the CredentialsType discriminator
 * selects the personal-token variant for 0 and the app variant for 1. Each variant stores its
 * secret record through JsonStringConverter. The convenience properties read secret fields and are
 * excluded from JSON, so only Domain and Secret are written.
 */
using System.Text.Json.Serialization;
using Mddso.Common.Exceptions;
using Mddso.Common.Helpers;
using Mddso.Common.Services.Interfaces.ServiceSpecific;

namespace Jalridex.Mddso.SourceCode.Models.GitHub;

/// <summary>
/// The discriminator values are numbers rather than type names, so changing them changes how
/// existing payloads are read.
/// </summary>
[JsonPolymorphic(TypeDiscriminatorPropertyName = "CredentialsType")]
[JsonDerivedType(typeof(GitHubPersonalTokenCredentialsMessage), 0)]
[JsonDerivedType(typeof(GitHubAppCredentialsMessage), 1)]
public abstract record GitHubCredentialsMessage: CredentialsMessage
{
    /// <summary>
    /// Passes the credentials type to the base record and keeps Domain, which both variants share.
    /// </summary>
    protected GitHubCredentialsMessage(CredentialsType CredentialsType, string Domain) : base(CredentialsType)
    {
        this.Domain = Domain;
    }

    public string Domain { get; init; }
}

#region Secrets
/// <summary>
/// Each secret record is held by its credentials message as the Secret property.
/// </summary>
[Serializable]
public sealed record GitHubPersonalTokenSecret(string AccessToken);

[Serializable]
public sealed record GitHubAppSecret(
    string AppId, string GitHubAppInstallationId, string PrivateKey);
#endregion

#region Credentials
[Serializable]
public sealed record GitHubPersonalTokenCredentialsMessage(
    string Domain,
    [property: JsonConverter(typeof(JsonStringConverter<GitHubPersonalTokenSecret>))]
    GitHubPersonalTokenSecret Secret) 
    : GitHubCredentialsMessage(CredentialsType.PersonalToken, Domain)
{
    /// <summary>
    /// This serves as a utility for getting an access token without writing something like
    /// `Secret?.AccessToken!` every time.
    /// </summary>
    /// <exception cref="InvalidCredentialsPayloadException"></exception>
    [JsonIgnore]
    public string AccessToken => Secret?.AccessToken
        ?? throw new InvalidCredentialsPayloadException(typeof(GitHubPersonalTokenCredentialsMessage),
            nameof(Secret));

    /// <summary>
    /// The token is masked, so a logged or interpolated message does not expose it.
    /// </summary>
    public override string ToString() => $"{nameof(GitHubPersonalTokenCredentialsMessage)} {{ Domain = {Domain}, Secret = *** }}";
}

[Serializable]
public sealed record GitHubAppCredentialsMessage(
    string Domain,
    [property: JsonConverter(typeof(JsonStringConverter<GitHubAppSecret>))]
    GitHubAppSecret Secret)
    : GitHubCredentialsMessage(CredentialsType.GitHubApp, Domain)
{
    /// <summary>
    /// Throws if either Secret or the field itself is null. In both cases the exception names
    /// Secret.
    /// </summary>
    [JsonIgnore]
    public string AppId => Secret?.AppId
        ?? throw new InvalidCredentialsPayloadException(typeof(GitHubAppCredentialsMessage),
            nameof(Secret));
    [JsonIgnore]
    public string GitHubAppInstallationId => Secret?.GitHubAppInstallationId
        ?? throw new InvalidCredentialsPayloadException(typeof(GitHubAppCredentialsMessage),
            nameof(Secret));
    [JsonIgnore]
    public string PrivateKey => Secret?.PrivateKey
        ?? throw new InvalidCredentialsPayloadException(typeof(GitHubAppCredentialsMessage),
            nameof(Secret));

    /// <summary>
    /// The secret is masked, so a logged or interpolated message does not expose the private key.
    /// </summary>
    public override string ToString() => $"{nameof(GitHubAppCredentialsMessage)} {{ Domain = {Domain}, Secret = *** }}";
}
#endregion

[Serializable]
public sealed record GitHubDirectoryDetails
{
    public required long RepositoryId { get; init; }

    public required string Branch { get; init; }
    
    /// <summary>
    /// Unlike RepositoryId and Branch, Path has a setter, so it can be changed after construction.
    /// </summary>
    public required string Path { get; set; }
}

/// <summary>
/// Adds the list of repositories to the paging data inherited from PageInfo.
/// </summary>
public sealed record GitHubPage : PageInfo
{
    public required List<GitHubRepository> Repositories { get; init; }
}
