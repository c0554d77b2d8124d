/*
 * Decides whether an incoming storage message refers to the same GitLab storage as the current one
 * by comparing their credentials. Only personal-token credentials can compare equal.
 */
using Mddso.Common.Events.Discovery;
using Jalridex.Mddso.SourceCode.Models.GitLab;
using System.Text.Json;

namespace Jalridex.Mddso.SourceCode.Helpers.GitLab;
internal static class GitLabServiceEqualityComparer
{
    public static bool AreStoragesEqual(StorageMessage storage, GitLabStorageMessage currentStorage)
    {
        if (storage is GitLabStorageMessage gitLabStorage)
        {
            // Round-trips the credentials through JSON so that whatever object StorageCredentials
            // holds is read back as a GitLabCredentialsMessage, matching property names
            // case-insensitively.
            var storageCredentials = JsonSerializer.Deserialize<GitLabCredentialsMessage>(JsonSerializer.Serialize(gitLabStorage.StorageCredentials), global::Mddso.Common.Helpers.JsonSerializerHelper.CaseInsensitiveSerializerOptions);
            if (storageCredentials != null && storageCredentials.CredentialsType == currentStorage.StorageCredentials?.CredentialsType)
            {
                // Credential types that match but are not personal tokens fall through and yield
                // false.
                if (storageCredentials is GitLabPersonalTokenCredentialsMessage personalTokenCredentials)
                {
                    var currentCredentials = currentStorage.StorageCredentials as GitLabPersonalTokenCredentialsMessage;
                    // Access token and domain are compared with string Equals, which is ordinal
                    // and case-sensitive.
                    return currentCredentials != null &&
                        personalTokenCredentials.AccessToken.Equals(currentCredentials.AccessToken) &&
                        personalTokenCredentials.Domain.Equals(currentCredentials.Domain);
                }
            }
        }
        return false;
    }
}
