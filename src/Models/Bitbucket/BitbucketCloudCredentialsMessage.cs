/*
 * Carries Bitbucket Cloud credentials as an email plus a secret holding an API token. The
 * constructor passes the Bitbucket_Cloud credentials type to the base record.
 */
using System.Text.Json.Serialization;
using Mddso.Common.Exceptions;
using Mddso.Common.Helpers;
using Mddso.Common.Services.Interfaces.ServiceSpecific;

namespace Jalridex.Mddso.SourceCode.Models.Bitbucket;

[Serializable]
public sealed record BitbucketCloudCredentialsMessage
	: BitbucketCredentialsMessage
{
	public BitbucketCloudCredentialsMessage(string Email, BitbucketCloudSecret Secret)
		: base(CredentialsType.Bitbucket_Cloud) => (this.Email, this.Secret) = (Email, Secret);

	public string Email { get; init; }

	[JsonConverter(typeof(JsonStringConverter<BitbucketCloudSecret>))]
	public BitbucketCloudSecret Secret { get; init; }

	/// <summary>
	/// If Secret is null, or its ApiToken is null, this throws InvalidCredentialsPayloadException
	/// naming Secret, so callers never receive a null token.
	/// </summary>
	[JsonIgnore]
	public string ApiToken
		=> Secret?.ApiToken
			?? throw new InvalidCredentialsPayloadException(GetType(), nameof(Secret));

	/// <summary>
	/// The token is masked, so a logged or interpolated message does not expose it.
	/// </summary>
	public override string ToString() => $"{nameof(BitbucketCloudCredentialsMessage)} {{ Email = {Email}, Secret = *** }}";

	/// <summary>
	/// Mirrors the constructor's parameters, so var (email, secret) = message works.
	/// </summary>
	public void Deconstruct(out string Email, out BitbucketCloudSecret Secret)
	{
		Email = this.Email;
		Secret = this.Secret;
	}
}
