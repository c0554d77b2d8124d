/*
 * Decides whether an incoming storage message carries the same GitHub credentials as the current
 * storage. The incoming credentials are serialized and read back as a GitHubCredentialsMessage,
 * and the result is then tested for the personal token or app subtype. The method returns true
 * only when the credential types match and the subtype's identifying fields are all equal; every
 * other case returns false.
 */
using Mddso.Common.Events.Discovery;
using Mddso.Common.Helpers;
using Mddso.Common.Services.Interfaces.ServiceSpecific;
using Jalridex.Mddso.SourceCode.Models;
using Jalridex.Mddso.SourceCode.Models.GitHub;
using System.Text.Json;

namespace Jalridex.Mddso.SourceCode.Helpers.GitHub;

internal static class GitHubServiceEqualityComparer
{
    public static bool AreStoragesEqual(StorageMessage storage, GitHubStorageMessage currentStorage)
    {
        if (storage is GitHubStorageMessage diffStorageMessage)
        {
            // The JSON round trip turns StorageCredentials into a GitHubCredentialsMessage,
            // matching property names case-insensitively.
            GitHubCredentialsMessage? diffStorageCredentialsMessage = JsonSerializer.Deserialize<GitHubCredentialsMessage>(JsonSerializer.Serialize(diffStorageMessage.StorageCredentials),
                JsonSerializerHelper.CaseInsensitiveSerializerOptions);
            // A failed read or a differing credentials type ends here and falls through to false.
            if (diffStorageCredentialsMessage is not null && diffStorageCredentialsMessage.CredentialsType == currentStorage.StorageCredentials?.CredentialsType)
            {
                if (diffStorageCredentialsMessage is GitHubPersonalTokenCredentialsMessage diffPatCredentialsMessage)
                {
                    var existingPatCredentialsMessage = currentStorage.StorageCredentials as GitHubPersonalTokenCredentialsMessage;
                    return existingPatCredentialsMessage is not null
                           && diffPatCredentialsMessage.AccessToken.Equals(existingPatCredentialsMessage.AccessToken)
                           && diffPatCredentialsMessage.Domain.Equals(existingPatCredentialsMessage.Domain);
                }
                else if (diffStorageCredentialsMessage is GitHubAppCredentialsMessage diffAppCredentialsMessage)
                {
                    var existingAppCredentialsMessage = currentStorage.StorageCredentials as GitHubAppCredentialsMessage;
                    // The static string.Equals calls count two null ids as equal, so null app ids
                    // on both sides still match.
                    return existingAppCredentialsMessage is not null
                           && string.Equals(diffAppCredentialsMessage.AppId, existingAppCredentialsMessage.AppId)
                           && string.Equals(diffAppCredentialsMessage.GitHubAppInstallationId, existingAppCredentialsMessage.GitHubAppInstallationId)
                           && diffAppCredentialsMessage.Domain.Equals(existingAppCredentialsMessage.Domain);
                }
            }
        }
        // Reached for a non-GitHub storage, mismatched credential types, or a credential subtype
        // that is neither a token nor an app.
        return false;
    }
}
