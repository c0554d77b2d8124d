/*
 * Decides whether an incoming storage message carries the same Gitea credentials as the current
 * storage. The incoming credentials are serialized and read back case-insensitively as a
 * GiteaCredentialsMessage. A match needs equal credential types, and then an equal access token
 * and domain.
 */
using System.Text.Json;
using Mddso.Common.Events.Discovery;
using Mddso.Common.Helpers;
using Mddso.Common.Services.Interfaces.ServiceSpecific;
using Jalridex.Mddso.SourceCode.Models;
using Jalridex.Mddso.SourceCode.Models.Gitea;

namespace Jalridex.Mddso.SourceCode.Helpers.Gitea;

internal static class GiteaServiceEqualityComparer
{
    public static bool AreStoragesEqual(StorageMessage storage, GiteaStorageMessage currentStorage)
    {
        if (storage is GiteaStorageMessage diffStorageMessage)
        {
            GiteaCredentialsMessage? diffStorageCredentialsMessage = JsonSerializer.Deserialize<GiteaCredentialsMessage>(JsonSerializer.Serialize(diffStorageMessage.StorageCredentials), JsonSerializerHelper.CaseInsensitiveSerializerOptions);
            if (diffStorageCredentialsMessage is not null && diffStorageCredentialsMessage.CredentialsType == currentStorage.StorageCredentials?.CredentialsType)
            {
                // Only the personal token subtype is compared; any other subtype with matching
                // types falls through to false.
                if (diffStorageCredentialsMessage is GiteaPersonalTokenCredentialsMessage diffPatCredentialsMessage)
                {
                    var existingPatCredentialsMessage = currentStorage.StorageCredentials as GiteaPersonalTokenCredentialsMessage;
                    return existingPatCredentialsMessage is not null
                           && diffPatCredentialsMessage.AccessToken.Equals(existingPatCredentialsMessage.AccessToken)
                           && diffPatCredentialsMessage.Domain.Equals(existingPatCredentialsMessage.Domain);
                }
            }
        }
        // Reached for a non-Gitea storage, a failed read, or differing credential types.
        return false;
    }
}
