/*
 * Carries Bitbucket Data Center credentials as a domain plus a secret holding an access token. The
 * constructor passes the Bitbucket_DataCenter credentials type to the base record.
 */
using System.Text.Json.Serialization;
using Mddso.Common.Exceptions;
using Mddso.Common.Helpers;
using Mddso.Common.Services.Interfaces.ServiceSpecific;

namespace Jalridex.Mddso.SourceCode.Models.Bitbucket;

[Serializable]
public sealed record BitbucketDataCenterCredentialsMessage
	: BitbucketCredentialsMessage
{
	public BitbucketDataCenterCredentialsMessage(string Domain, BitbucketDataCenterSecret Secret)
		: base(CredentialsType.Bitbucket_DataCenter) => (this.Domain, this.Secret) = (Domain, Secret);

	public string Domain { get; init; }

	[JsonConverter(typeof(JsonStringConverter<BitbucketDataCenterSecret>))]
	public BitbucketDataCenterSecret Secret { get; init; }

	/// <summary>
	/// If Secret is null, or its AccessToken is null, this throws
	/// InvalidCredentialsPayloadException naming Secret, so callers never receive a null token.
	/// </summary>
	[JsonIgnore]
	public string AccessToken
		=> Secret?.AccessToken
			?? throw new InvalidCredentialsPayloadException(GetType(), nameof(Secret));

	/// <summary>
	/// The token is masked, so a logged or interpolated message does not expose it.
	/// </summary>
	public override string ToString() => $"{nameof(BitbucketDataCenterCredentialsMessage)} {{ Domain = {Domain}, Secret = *** }}";

	/// <summary>
	/// Mirrors the constructor's parameters, so var (domain, secret) = message works.
	/// </summary>
	public void Deconstruct(out string Domain, out BitbucketDataCenterSecret Secret)
	{
		Domain = this.Domain;
		Secret = this.Secret;
	}
}
