/*
 * Decides whether an incoming storage message carries the same Bitbucket credentials as the stored
 * one. It round-trips the incoming credentials through JSON into a Bitbucket credentials message,
 * then requires a matching credentials type and matching secrets for the cloud or data-center
 * subtype. Data-center domains are compared only after normalization.
 */
using System.Text.Json;
using Mddso.Common.Events.Discovery;
using Mddso.Common.Helpers.SourceCode;
using Mddso.Common.Helpers;
using Mddso.Common.Services.Interfaces.ServiceSpecific;
using Jalridex.Mddso.SourceCode.Models.Bitbucket;

namespace Jalridex.Mddso.SourceCode.Helpers.Bitbucket;

internal static class BitbucketServiceEqualityComparer
{
    /// <summary>
    /// Compares two storages.
    /// </summary>
    /// <param name="storage">The storage to compare.</param>
    /// <param name="currentStorage">The current saved storage.</param>
    /// <returns>True if they are equal, otherwise false.</returns>
    public static bool AreStoragesEqual(StorageMessage storage, BitbucketStorageMessage currentStorage)
    {
        if (storage is BitbucketStorageMessage storageToCompare)
        {
            // Converts StorageCredentials, whatever its declared type, into a Bitbucket
            // credentials message. The switch below can only match a cloud or data-center case if
            // this yields that runtime subtype.
            var storageToCompareCredentials = JsonSerializer.Deserialize<BitbucketCredentialsMessage>(
                JsonSerializer.Serialize(storageToCompare.StorageCredentials),
                JsonSerializerHelper.CaseInsensitiveSerializerOptions);

            // A null deserialization result makes this false, so the method returns false.
            var sameCredentialsType = storageToCompareCredentials is not null && storageToCompareCredentials
                .CredentialsType ==
                                      currentStorage
                                          .StorageCredentials?
                                          .CredentialsType;

            if (sameCredentialsType)
            {
                // Cloud credentials need equal email and API token. Data-center credentials need
                // an equal access token and equal normalized domains. Subtypes that differ between
                // the two sides fall to false.
                return storageToCompareCredentials switch
                {
                    BitbucketCloudCredentialsMessage cloudCredentials when currentStorage.StorageCredentials is
                        BitbucketCloudCredentialsMessage currentCloudCredentials =>
                        cloudCredentials.Email.Equals(currentCloudCredentials.Email) && cloudCredentials.ApiToken.Equals(
                            currentCloudCredentials.ApiToken),
                    BitbucketDataCenterCredentialsMessage dataCenterCredentials
                        when currentStorage.StorageCredentials is BitbucketDataCenterCredentialsMessage
                            currentDataCenterCredentials => dataCenterCredentials.AccessToken.Equals(
                                currentDataCenterCredentials.AccessToken)
                            && Normalize(dataCenterCredentials.Domain).Equals(
                                Normalize(currentDataCenterCredentials.Domain)),
                    _ => false
                };
            }
        }

        // Reached when the incoming message is not Bitbucket storage or the credential types
        // differ.
        return false;
    }

    /// <summary>
    /// Normalizes the given domain by removing unnecessary parts such as the protocol and trailing slash.
    /// </summary>
    /// <param name="domain">The domain to normalize.</param>
    /// <returns>The normalized domain.</returns>
    private static string Normalize(string? domain)
    {
        // Removes every match of the BitbucketDomainSyntax pattern before the remaining steps.
        domain = RegexExpressions.BitbucketDomainSyntax().Replace(domain, "");
        domain = domain.TrimEnd('/');
        if (domain.StartsWith("www.", StringComparison.OrdinalIgnoreCase))
            domain = domain[4..];
        return domain.ToLower();
    }
}
