/*
 * Builds strings for Gitea archive downloads: a file name from the repository id, reference and
 * archive type, and an authorization value from stored personal token credentials.
 */
using Mddso.Common.Extensions;
using Mddso.Common.Services.Interfaces;
using Microsoft.TeamFoundation.Common;
using Jalridex.Mddso.SourceCode.Exceptions.Gitea;
using Jalridex.Mddso.SourceCode.Models;
using Jalridex.Mddso.SourceCode.Models.Gitea;

namespace Jalridex.Mddso.SourceCode.Helpers.Gitea;

public static class GiteaClientHelper
{
    /// <summary>
    /// For example, an id of "owner/a", a reference of "main" and a zip archive give "owner_a_main"
    /// followed by the zip extension.
    /// </summary>
    internal static string GenerateFilename(string repositoryId, string reference,
        ArchiveType archiveType)
    {
        return repositoryId.Replace('/', '_') + "_" + reference + archiveType.GetExtension();
    }

    internal static string GenerateAuthorizationInformation(SourceCodeDiscoveryStorageMessage<GiteaCredentialsMessage> giteaDiscoveryStorageMessage)
    {
        var patCredentialsMessage = giteaDiscoveryStorageMessage.Credentials as GiteaPersonalTokenCredentialsMessage;
        // If the credentials are not a personal token message, ?. yields null and ?? false makes
        // the test false, so that case throws just like an empty token.
        if (!patCredentialsMessage?.AccessToken.IsNullOrEmpty() ?? false)
        {
            return $"token {patCredentialsMessage.AccessToken}";
        }
        else
        {
            throw new GiteaClientException("Access token must not be null or empty.");
        }
    }
}
