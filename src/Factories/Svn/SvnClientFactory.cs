/*
 * Hands out named HttpClient instances for SVN access, choosing the insecure or the secure
 * registration according to the certificate-validation setting.
 */
using Mddso.Common.Classes;

namespace Jalridex.Mddso.SourceCode.Factories.Svn;

public class SvnClientFactory(IHttpClientFactory httpClientFactory) : ISvnClientFactory
{
    /// <summary>
    /// Read once, when the type is first used.
    /// </summary>
    private static readonly bool IsSslCertificateValidationDisabled = CommonEnvironmentVariables.IsSslCertificateValidationIgnored;

    public HttpClient CreateClient()
    {
        var client = IsSslCertificateValidationDisabled ? httpClientFactory.CreateClient("InsecureClient") : httpClientFactory.CreateClient("SecureClient");
        client.DefaultRequestHeaders.ConnectionClose = false; 
        return client;
    }
}
