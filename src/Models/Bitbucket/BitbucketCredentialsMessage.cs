using System.Text.Json.Serialization;
using Mddso.Common.Services.Interfaces.ServiceSpecific;

namespace Jalridex.Mddso.SourceCode.Models.Bitbucket;

/// <summary>
/// The base of the Bitbucket credentials; the CredentialsType discriminator picks Cloud or Data
/// Center.
/// </summary>
[JsonPolymorphic(TypeDiscriminatorPropertyName = "CredentialsType")]
[JsonDerivedType(typeof(BitbucketCloudCredentialsMessage), (int)CredentialsType.Bitbucket_Cloud)]
[JsonDerivedType(typeof(BitbucketDataCenterCredentialsMessage), (int)CredentialsType.Bitbucket_DataCenter)]
public abstract record BitbucketCredentialsMessage : CredentialsMessage
{
    protected BitbucketCredentialsMessage(CredentialsType credentialsType) : base(credentialsType)
    {
    }
}
