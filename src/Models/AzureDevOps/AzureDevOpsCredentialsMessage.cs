namespace Jalridex.Mddso.SourceCode.Models.AzureDevOps;

using System;
using System.Text.Json.Serialization;
using global::Mddso.Common.Exceptions;
using global::Mddso.Common.Helpers;
using global::Mddso.Common.Services.Interfaces.ServiceSpecific;

/// <summary>
/// Represents a credential message specific to the Azure DevOps Source Code provider
/// </summary>
/// <param name="CredentialsType">The token/secret type sent in the message</param>
/// <param name="Organization">The Azure Devops organization from which data should be fetched</param>
/// <param name="Secret">The API secret/access token</param>
[Serializable]
public record AzureDevOpsCredentialsMessage(
        CredentialsType CredentialsType,
        string Organization,
        [property: JsonConverter(typeof(JsonStringConverter<AzureDevOpsSecret>))] AzureDevOpsSecret Secret)
  : CredentialsMessage(CredentialsType)
{
  /// <summary>
  /// The Azure DevOps API access token (PAT token)
  /// </summary>
  [JsonIgnore]
  public string AccessToken =>
    this.Secret?.AccessToken
    ?? throw new InvalidCredentialsPayloadException(typeof(AzureDevOpsCredentialsMessage), nameof(AzureDevOpsCredentialsMessage.Secret));

  /// <summary>
  /// The token is masked, so a logged or interpolated message does not expose it.
  /// </summary>
  public override string ToString() => $"{nameof(AzureDevOpsCredentialsMessage)} {{ Organization = {this.Organization}, Secret = *** }}";
}
