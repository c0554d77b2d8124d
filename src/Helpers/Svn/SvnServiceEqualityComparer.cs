/*
 * Decides whether a stored SVN storage carries the same credentials as the current one. The stored
 * credentials are round-tripped through JSON with case-insensitive options to get a typed
 * SvnCredentialsMessage. They are then compared by credential type and, for basic auth, by exact
 * username and password.
 */
using Mddso.Common.Events.Discovery;
using Jalridex.Mddso.SourceCode.Models.Svn;
using Mddso.Common.Services.Interfaces.ServiceSpecific;
using Mddso.Common.Helpers;
using System.Text.Json;

namespace Jalridex.Mddso.SourceCode.Helpers.Svn;

internal static class SvnServiceEqualityComparer
{
    public static bool AreStoragesEqual(StorageMessage storage, SvnStorageMessage currentStorage)
    {
        // A storage that isn't an SvnStorageMessage is treated as unequal.
        if (storage is SvnStorageMessage serializedStorage)
        {
            var serializedCredentials =
                JsonSerializer.Deserialize<SvnCredentialsMessage>(
                    JsonSerializer.Serialize(serializedStorage.StorageCredentials),
                    JsonSerializerHelper.CaseInsensitiveSerializerOptions);
            var equalCredentials = serializedCredentials != null
                                   && serializedCredentials.CredentialsType ==
                                   currentStorage.StorageCredentials?.CredentialsType;

            if (equalCredentials)
            {
                // Only basic-auth pairs can match; matching credential types of any other kind
                // still give false. The username and password comparisons are ordinal and
                // case-sensitive.
                if (serializedCredentials is SvnBasicAuthCredentialsMessage svnBasicAuthCredentialsMessage &&
                    currentStorage.StorageCredentials is SvnBasicAuthCredentialsMessage
                        svnBasicAuthCredentialsMessageCurrent
                    && svnBasicAuthCredentialsMessage.Username.Equals(svnBasicAuthCredentialsMessageCurrent.Username)
                    && svnBasicAuthCredentialsMessage.Password.Equals(svnBasicAuthCredentialsMessageCurrent.Password))
                {
                    return true;
                }
            }

            return false;
        }

        return false;
    }
}
