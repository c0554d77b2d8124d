using System.Text;
using Mddso.Common.Extensions;
using Mddso.Common.Services.Interfaces;
using Jalridex.Mddso.SourceCode.Models;
using Jalridex.Mddso.SourceCode.Models.AzureDevOps;

namespace Jalridex.Mddso.SourceCode.Helpers.AzureDevOps;

public static class AzureDevOpsClientHelper
{
    /// <summary>
    /// For example, repository "r1", reference "main" and an archive type whose extension is ".zip"
    /// give "r1_main.zip". The reference is inserted as given.
    /// </summary>
    internal static string GenerateFilename(string repositoryId, string reference, ArchiveType archiveType)
    {
        return $"{repositoryId}_{reference}{archiveType.GetExtension()}";
    }

    /// <summary>
    /// The user part "a" is a placeholder because only the token after the colon is used. The
    /// header value is "Basic " followed by base64 of the UTF-8 bytes of "a:" plus the token.
    /// </summary>
    internal static string GenerateAuthorizationInformation(
        SourceCodeDiscoveryStorageMessage<AzureDevOpsCredentialsMessage> azureDevOpsDiscoveryStorageMessage)
    {
        // See: https://learn.microsoft.com/en-us/azure/devops/integrate/get-started/authentication/authentication-guidance?view=azure-devops#where-to-use-pats
        return "Basic " + Convert.ToBase64String(
            Encoding.UTF8.GetBytes("a:" + azureDevOpsDiscoveryStorageMessage.Credentials.AccessToken));
    }
}
