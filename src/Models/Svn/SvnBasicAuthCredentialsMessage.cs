/*
 * Basic-auth SVN credentials made of a user name, a domain and an optional secret holding the
 * password. The secret goes through a string converter in JSON, and Password reads it only when
 * asked.
 */
using System.Text.Json.Serialization;
using Mddso.Common.Exceptions;
using Mddso.Common.Helpers;
using Mddso.Common.Services.Interfaces.ServiceSpecific;

namespace Jalridex.Mddso.SourceCode.Models.Svn;

[Serializable]
public record SvnBasicAuthCredentialsMessage(string Username, string Domain, SvnBasicAuthSecret? Secret)
    : SvnCredentialsMessage(CredentialsType.BasicAuth, Domain)
{
    [JsonConverter(typeof(JsonStringConverter<SvnBasicAuthSecret>))]
    public SvnBasicAuthSecret? Secret { get; init; } = Secret;

    /// <summary>
    /// Kept out of JSON; throws InvalidCredentialsPayloadException naming Secret when the secret or
    /// its password is null, so the failure shows up where the password is read.
    /// </summary>
    [JsonIgnore]
    public string Password => Secret?.Password
                              ?? throw new InvalidCredentialsPayloadException(typeof(SvnBasicAuthCredentialsMessage),
                                  nameof(Secret));

    /// <summary>
    /// The password is masked, so a logged or interpolated message does not expose it.
    /// </summary>
    public override string ToString() => $"{nameof(SvnBasicAuthCredentialsMessage)} {{ Username = {Username}, Domain = {Domain}, Secret = *** }}";
}
